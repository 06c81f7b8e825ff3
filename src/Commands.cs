/*
 * Defines the SHOWNEW command, which only calls Highlight.ShowNew; the constants hold a prompt
 * text with its Yes and No options.
 */
using Autodesk.AutoCAD.Runtime;

[assembly: CommandClass(typeof(Autodesk.AutoCAD.AcSeamless.Commands))]

namespace Autodesk.AutoCAD.AcSeamless
{
    public class Commands
    {
        public const string ShowNewPrompt = "Highlight new features";
        public const string ShowNewOptionOn = "Yes";
        public const string ShowNewOptionOff = "No";

        [CommandMethod("SHOWNEW")]
        public void ShowNew()
        {
            Highlight.ShowNew();
        }
    }
}
