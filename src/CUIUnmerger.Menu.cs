using Autodesk.AutoCAD.Customization;

namespace Autodesk.AutoCAD.AcSeamless
{
    internal partial class CUIUnmerger
    {
        //Takes the update's items out of the ribbon's drop-down menus (split buttons) that the update changed.
        private bool RunUnmergeRibbonMenuItem(uint revertVersion, string taskFileName)
        {
            // Only split buttons whose revision names this task file are visited. The method
            // returns true whatever the recursion reports.
            foreach (RibbonSplitButton menu in RibbonHelper.RecurseCUIElements(CUI, x => x is RibbonSplitButton && x.Revision != null && x.Revision.UpdateSource == taskFileName))
            {
                RecurseUnmergeRibbon(menu, revertVersion);
            }
            return true;
        }
    }
}
