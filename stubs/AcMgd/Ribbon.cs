// Stand-in for AutoCAD's ribbon and status bar runtime (Autodesk.Windows, Autodesk.Internal.Windows,
// Autodesk.AutoCAD.Ribbon, Autodesk.AutoCAD.StatusBar, Autodesk.Windows.Palettes): plain object models
// that the host program or a test fills, with the highlight settings and the events that the Show New
// highlighter uses. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Autodesk.Internal.Windows;

namespace Autodesk.Internal.Windows
{
    public enum HighlightMode
    {
        None,
        Normal,
        Dim,
    }

    public static class Badge
    {
        public static bool EnableAnimations { get; set; }
    }
}

namespace Autodesk.Windows
{
    public class RibbonItem
    {
        public string Id { get; set; }
        public HighlightMode Highlight { get; set; }
    }

    public class RibbonMenuButton : RibbonItem
    {
        public HighlightMode HighlightDropDown { get; set; }
        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
    }

    public class RibbonRowPanel : RibbonItem
    {
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public class RibbonPanelSource
    {
        public RibbonItem DialogLauncher { get; set; }
        public List<RibbonItem> MainPanelItemsView { get; } = new List<RibbonItem>();
        public List<RibbonItem> SlideOutPanelItemsView { get; } = new List<RibbonItem>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
        public bool HighlightPanelTitleBar { get; set; }
        public bool HighlightWhenCollapsed { get; set; }
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public enum RibbonAutoHideMode
    {
        None,
    }

    public class RibbonControl
    {
        public RibbonAutoHideMode AutoHideMode { get; set; }
        public RibbonTab ActiveTab { get; set; }
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
        public List<RibbonPanel> FloatingPanels { get; } = new List<RibbonPanel>();
    }

    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; set; }
        public static RibbonMenuButton HelpButton { get; set; }
    }
}

namespace Autodesk.AutoCAD.Ribbon
{
    public class RibbonCommandButton : Autodesk.Windows.RibbonItem
    {
        public string MenuMacroId { get; set; }
    }

    public class DialogLauncher : RibbonCommandButton
    {
    }

    public class RibbonSplitButton : Autodesk.Windows.RibbonMenuButton
    {
    }

    // The ribbon palette raises TabLoaded and TabActivated with the tab as sender; nothing draws tabs here.
    public class RibbonPaletteSet
    {
#pragma warning disable CS0067
        public event EventHandler TabLoaded;
        public event EventHandler TabActivated;
#pragma warning restore CS0067
    }

    public static class RibbonServices
    {
        public static RibbonPaletteSet RibbonPaletteSet { get; set; }
    }

    public static class RibbonUtilContent
    {
        public static bool NewHighlightsAvaliable { get; set; }
    }
}

namespace Autodesk.AutoCAD.StatusBar
{
    public class StatusBarItem
    {
        public string HelpID { get; set; }
        public HighlightMode Highlight { get; set; }
    }

    public class TrayItem : StatusBarItem
    {
    }

    public class Pane : StatusBarItem
    {
    }

    public class PopupPane : Pane
    {
        public object ItemsProvider { get; set; }
    }

    public class AppStatusBar
    {
        public List<TrayItem> TrayItems { get; } = new List<TrayItem>();
        public List<Pane> Panes { get; } = new List<Pane>();
        public List<Pane> OverflowPanes { get; } = new List<Pane>();
        public List<Pane> AdditionalItems { get; } = new List<Pane>();
    }

    public static class StatusBarService
    {
        public static AppStatusBar StatusBar { get; set; }
        public static bool IsStatusBarCreated => StatusBar != null;

        public static event EventHandler StatusBarIsReady;

        public static void Create(AppStatusBar statusBar)
        {
            StatusBar = statusBar;
            StatusBarIsReady?.Invoke(statusBar, EventArgs.Empty);
        }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    // The items provider of the status bar's customization menu.
    public class CustomizationItemsProvider
    {
    }
}

namespace Autodesk.Windows.Palettes
{
    public class HighlightItemInfo(int itemId, int mode)
    {
        public int ItemId { get; } = itemId;
        public int Mode { get; } = mode;
    }

    // What the host asks of AcSeamless for its MFC dialogs.
    public interface IAcSeamlessHost
    {
        event EventHandler HighlightStateChanged;
        event EventHandler HighlightRefreshed;

        List<HighlightItemInfo> GetMFCDialogHighlightItems(string dialogName);
    }

    public static class PaletteService
    {
        public static IAcSeamlessHost AcSeamlessHost { get; set; }
    }
}
