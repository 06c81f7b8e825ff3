using Autodesk.AutoCAD.StatusBar;
using Autodesk.Internal.Windows;
using Autodesk.Windows;

namespace Autodesk.AutoCAD.AcSeamless
{
    public static partial class Highlighter
    {
        //Return true if the panel item, or an item inside it when it is a container (row panel), is highlighted by the specified id.
        private static bool SetPanelItemsHighlight(RibbonItem item, string uid, HighlightMode mode)
        {
            bool isHighlighted = SetRibbonItemHighlight(item, uid, mode);
            // The row panel itself is checked, then its children recursively. The
            // non-short-circuit OR visits every child even after one matched.
            if (item is RibbonRowPanel rowPanel)
            {
                foreach (RibbonItem subItem in rowPanel.Items)
                {
                    isHighlighted |= SetPanelItemsHighlight(subItem, uid, mode);
                }
            }
            return isHighlighted;
        }

        //Return true when the HelpID of the pane matches the specified id.
        private static bool SetStatusBarPaneHighlight(Pane pane, string uid, HighlightMode mode)
        {
            // Panes match by HelpID, the same rule as tray items.
            return SetStatusBarItemHighlight(pane, uid, mode);
        }
    }
}
