using Autodesk.AutoCAD.Runtime;

[assembly: ExtensionApplication(typeof(Autodesk.AutoCAD.AcSeamless.AcSeamless))]

namespace Autodesk.AutoCAD.AcSeamless
{
    // The plug-in's start: AutoCAD calls Initialize when it loads AcSeamless and Terminate when it quits.
    internal class AcSeamless : IExtensionApplication
    {
        public static AcSeamless SeamlessObj { get; private set; }

        public Updates ProductUpdateInfo { get; private set; }

        public void Initialize()
        {
        }

        public void Terminate()
        {
        }
    }
}
