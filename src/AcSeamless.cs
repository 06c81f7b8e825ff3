/*
 * Starts and stops the AcSeamless plug-in inside AutoCAD. Initialize publishes the instance
 * through SeamlessObj, gives Logger a fresh buffer, creates the update info and runs the updater
 * before dumping the log. It then sets up highlighting and subscribes Highlighter's handlers to
 * help-menu changes, ribbon tab loads and activations, and module loads. Terminate commits the
 * update serialization.
 */
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

[assembly: ExtensionApplication(typeof(Autodesk.AutoCAD.AcSeamless.AcSeamless))]

namespace Autodesk.AutoCAD.AcSeamless
{
    // The plug-in's start: AutoCAD calls Initialize when it loads AcSeamless and Terminate when it quits.
    internal class AcSeamless : IExtensionApplication
    {
        private HighlighterHost highlighterHost;

        public static AcSeamless SeamlessObj { get; private set; }

        public Updates ProductUpdateInfo { get; private set; }

        public void Initialize()
        {
            SeamlessObj = this;
            Logger.StringBuilderInst = new StringBuilder();
            // Created before the updater runs, so ProductUpdateInfo is already set while Run
            // executes.
            ProductUpdateInfo = new Updates();
            new Updater().Run();
            Logger.DumpLog(null);

            highlighterHost = new HighlighterHost();
            Highlight.Initialize();
            Highlight.RefreshHighlightsDelayed(1000);
            ComponentManager.HelpButton.Items.CollectionChanged += Highlighter.HelpMenu_CollectionChanged;
            RibbonServices.RibbonPaletteSet.TabLoaded += Highlighter.RibbonPaletteSet_TabLoaded;
            RibbonServices.RibbonPaletteSet.TabActivated += Highlighter.RibbonPaletteSet_TabActivated;
            SystemObjects.DynamicLinker.ModuleLoaded += Highlighter.DynamicLinker_ModuleLoaded;
        }

        public void Terminate()
        {
            Updates.CommitSerialization();
        }
    }
}
