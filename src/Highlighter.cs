/*
 * Keeps per-surface highlight requests (ribbon, status bar, help menu, MFC and WinForms dialogs,
 * WPF controls) in static dictionaries and applies them to live UI elements found by id, macro id
 * or help id. Public Set methods record a request first and then apply it to whatever UI exists
 * now. The event handlers (tab loaded or activated, module loaded, help menu changed, status bar
 * ready, WPF Loaded or SizeChanged) replay stored requests when UI appears later. Ribbon matching
 * descends tab, panel, item, with boolean results bubbling up to flag panels and drop-downs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StatusBar;
using Autodesk.AutoCAD.Windows.Features;
using Autodesk.Internal.Windows;
using Autodesk.Windows;
using Autodesk.Windows.Palettes;

namespace Autodesk.AutoCAD.AcSeamless
{
    public static partial class Highlighter
    {
        /// <summary>
        /// Per MFC dialog name, the control ids to highlight with their modes stored as ints;
        /// created lazily and read back by GetMFCDialogHighlightItems.
        /// </summary>
        private static Dictionary<string, List<HighlightItemInfo>> highlightItemsMFC;
        /// <summary>
        /// Per WinForms dialog name, a map from control name to mode as an int, where the last mode
        /// set for a control wins.
        /// </summary>
        private static Dictionary<string, Dictionary<string, int>> highlightItemsWinForms;
        /// <summary>
        /// Requested ribbon modes keyed by uid; entries stay even for None, so tab load and
        /// activation replay clears as well as highlights.
        /// </summary>
        private static Dictionary<string, HighlightMode> highlightItemsRibbon;
        /// <summary>
        /// Requested status bar modes keyed by uid, replayed when the point cloud module loads.
        /// </summary>
        private static Dictionary<string, HighlightMode> highlightItemsStatusBar;
        /// <summary>
        /// WPF highlight state per registered root control type; a type's entry and its class
        /// handler are created once, on its first SetWPFItemHighlight call.
        /// </summary>
        private static Dictionary<Type, WPFHighlightData> registeredHighlightTypes;

        /// <summary>
        /// File name suffix that DynamicLinker_ModuleLoaded watches for.
        /// </summary>
        private static readonly string PointCloudModule = "AcPointCloud.crx";

        /// <summary>
        /// Id of the help menu item whose presence lets HelpMenu_CollectionChanged reapply the
        /// drop-down highlight.
        /// </summary>
        private static readonly string HelpButtonId = "AcShowNew";
        /// <summary>
        /// Last mode chosen by SetHelpButtonHighlight; while it is None, HelpMenu_CollectionChanged
        /// does nothing.
        /// </summary>
        private static HighlightMode highlightHelpButton = HighlightMode.None;

        /// <summary>
        /// Shared timers created on first need; each tick handler unsubscribes itself and stops the
        /// timer, so every Start gives a single deferred highlight pass.
        /// </summary>
        private static DispatcherTimer tabActivatedTimer = null;
        private static DispatcherTimer tabLoadedTimer = null;

        #region CE Items

        public static void SetHelpButtonHighlight(bool isActive)
        {
            RibbonMenuButton help_btn = ComponentManager.HelpButton;
            if (help_btn == null)
            {
                return;
            }

            highlightHelpButton = isActive ? HighlightMode.Normal : HighlightMode.None;

            // The assignment is bracketed by BeginAnimations and EndAnimations, as in the other
            // setters.
            BadgeAnimationsManager.BeginAnimations();
            help_btn.HighlightDropDown = highlightHelpButton;
            BadgeAnimationsManager.EndAnimations();
        }

        public static void HelpMenu_CollectionChanged(object sender, EventArgs e)
        {
            if (highlightHelpButton == HighlightMode.None)
            {
                return;
            }

            RibbonMenuButton help_btn = ComponentManager.HelpButton;
            if (help_btn == null)
            {
                return;
            }

            // Cleared first so the drop-down stays plain when no item with HelpButtonId is
            // present; e.g. with Normal stored and that item removed, the loop finds nothing and
            // None remains.
            help_btn.HighlightDropDown = HighlightMode.None;// Reset

            //Force to set the highlight on each item update as there are no other events you can subscribe.
            foreach (RibbonItem item in help_btn.Items)
            {
                if (string.Equals(item.Id, HelpButtonId, StringComparison.OrdinalIgnoreCase))
                {
                    help_btn.HighlightDropDown = highlightHelpButton;
                    return;
                }
            }
        }

        public static void RibbonPaletteSet_TabLoaded(object sender, EventArgs e)
        {
            RibbonTab tab = sender as RibbonTab;
            if (tab == null || highlightItemsRibbon == null)
            {
                return;
            }

            RibbonControl ribbonControl = ComponentManager.Ribbon;
            if (ribbonControl == null)
            {
                return;
            }

            // Nothing is applied while the ribbon auto-hides; only AutoHideMode None gets past
            // this check.
            if (ribbonControl.AutoHideMode != RibbonAutoHideMode.None)
            {
                return;
            }

            //when tab is not active but visible, no need to apply highlight, such as: tab showing temporarily when ribbon is minimized.
            if (ribbonControl.ActiveTab != tab)
            {
                return;
            }

            // A visited tab gets every stored mode at once; an unvisited one waits 500 ms, then
            // SetActiveTabHighlightWithAnimation highlights whatever tab is active when the timer
            // fires.
            if (BadgeAnimationsManager.IsTabVisited(tab.Id))
            {
                foreach (var uid in highlightItemsRibbon.Keys)
                {
                    SetTabHighlight(tab, uid, highlightItemsRibbon[uid]);
                }
            }
            else
            {
                //use animation
                if (tabLoadedTimer == null)
                {
                    tabLoadedTimer = new DispatcherTimer();

                    //set period to 500: There might be errors reported in the console,
                    //after restoring the highlight-saved ribbon control or creating a new workspace.
                    //Raising the period can prevent the error from appearing.
                    tabLoadedTimer.Interval = TimeSpan.FromMilliseconds(500);
                }

                // Tick is subscribed before each Start and removed again in TabLoadedTimer_Tick.
                tabLoadedTimer.Tick += TabLoadedTimer_Tick;
                tabLoadedTimer.Start();
            }
        }

        private static void TabLoadedTimer_Tick(object sender, EventArgs e)
        {
            DispatcherTimer timer = sender as DispatcherTimer;
            if (timer != null)
            {
                timer.Tick -= TabLoadedTimer_Tick;
                timer.Stop();

                SetActiveTabHighlightWithAnimation();
            }
        }

        public static void RibbonPaletteSet_TabActivated(object sender, EventArgs e)
        {
            RibbonTab tab = sender as RibbonTab;
            if (tab == null || highlightItemsRibbon == null)
            {
                return;
            }

            //Check if ribbon highlight data is saved, if not, will apply the highlights without animation.
            if (BadgeAnimationsManager.IsTabVisited(tab.Id))
            {
                foreach (var uid in highlightItemsRibbon.Keys)
                {
                    SetTabHighlight(tab, uid, highlightItemsRibbon[uid]);
                }
            }
            else //use animation
            {
                if (tabActivatedTimer == null)
                {
                    tabActivatedTimer = new DispatcherTimer();

                    //if ribbon is converted by the XmlDocument, the faster recreate, may not have enough time to finish the recreation.
                    //Causing the highlight appear to start later before any items appear, but cut off by either the animation or panels appear.
                    //Create timer here can ensure the sequence: first panels, then highlights

                    tabActivatedTimer.Interval = TimeSpan.FromMilliseconds(200);
                }

                tabActivatedTimer.Tick += TabActivatedTimer_Tick;
                tabActivatedTimer.Start();
            }
        }

        private static void TabActivatedTimer_Tick(object sender, EventArgs e)
        {
            DispatcherTimer timer = sender as DispatcherTimer;
            if (timer != null)
            {
                timer.Tick -= TabActivatedTimer_Tick;
                timer.Stop();

                SetActiveTabHighlightWithAnimation();
            }
        }

        /// <summary>
        /// Applies every stored ribbon mode to the tab active at call time, inside a tab animation
        /// bracket keyed by that tab's id.
        /// </summary>
        private static void SetActiveTabHighlightWithAnimation()
        {
            if (ComponentManager.Ribbon == null || highlightItemsRibbon == null)
            {
                return;
            }

            RibbonTab activeTab = ComponentManager.Ribbon.ActiveTab;
            BadgeAnimationsManager.BeginTabAnimations(activeTab.Id);
            foreach (var uid in highlightItemsRibbon.Keys)
            {
                SetTabHighlight(activeTab, uid, highlightItemsRibbon[uid]);
            }
            BadgeAnimationsManager.EndTabAnimations();
        }

        public static void DynamicLinker_ModuleLoaded(object sender, DynamicLinkerEventArgs e)
        {
            //Status Bar toggle depends on the state of Point Cloud commands.
            if (highlightItemsStatusBar != null && e.FileName.EndsWith(PointCloudModule, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var uid in highlightItemsStatusBar.Keys)
                {
                    SetStatusBarHighlightInternal(uid, highlightItemsStatusBar[uid]);
                }
            }
        }

        public static void SetRibbonHighlight(string uid, HighlightMode mode)
        {
            if (highlightItemsRibbon == null)
            {
                highlightItemsRibbon = new Dictionary<string, HighlightMode>();
            }
            // Recorded before any UI check, so a request made with no palette set or ribbon is
            // still replayed by the tab events later.
            highlightItemsRibbon[uid] = mode;

            if (RibbonServices.RibbonPaletteSet == null)
            {
                return;
            }

            RibbonControl ribbonControl = ComponentManager.Ribbon;
            if (ribbonControl == null)
            {
                return;
            }

            BadgeAnimationsManager.BeginAnimations();
            // None clears the uid on every tab; any other mode goes only to the active tab and to
            // floating panels, and other tabs receive it through the tab events when they load or
            // activate.
            if (mode == HighlightMode.None)
            {
                //Remove the highlight from all tabs.
                foreach (var tab in ribbonControl.Tabs)
                {
                    SetTabHighlight(tab, uid, mode);
                }
            }
            else
            {
                SetTabHighlight(ribbonControl.ActiveTab, uid, mode);
                foreach (RibbonPanel panel in ribbonControl.FloatingPanels)
                {
                    // If the panel is not attached to the ribbon directly, it is a floating panel
                    SetPanelHighlight(panel, uid, mode);
                }
            }
            BadgeAnimationsManager.EndAnimations();
        }

        public static void SetTabHighlight(RibbonTab tab, string uid, HighlightMode mode)
        {
            // A null tab, such as an absent active tab, is ignored.
            if (tab == null) { return; }

            foreach (RibbonPanel panel in tab.Panels)
            {
                SetPanelHighlight(panel, uid, mode);
            }
        }

        private static void SetPanelHighlight(RibbonPanel panel, string uid, HighlightMode mode)
        {
            RibbonPanelSource panelSource = panel.Source;
            if (panelSource == null)
            {
                return;
            }

            //by uid, or by a specific command
            bool isApplied = SetDialogLauncherHighlight(panelSource.DialogLauncher, uid, mode);

            //by uid, or by a specific command
            foreach (RibbonItem item in panelSource.MainPanelItemsView)
            {
                isApplied |= SetPanelItemsHighlight(item, uid, mode);
            }

            //by uid, or by a specific command
            bool isAppliedToSlideOut = false;
            foreach (RibbonItem item in panelSource.SlideOutPanelItemsView)
            {
                isAppliedToSlideOut |= SetPanelItemsHighlight(item, uid, mode);
            }
            isApplied |= isAppliedToSlideOut;

            // None resets both panel flags whether or not anything matched. Otherwise a match
            // anywhere sets HighlightWhenCollapsed and only a slide-out match also sets
            // HighlightPanelTitleBar; e.g. a uid found only among main items sets the first flag
            // alone.
            if (mode == HighlightMode.None) //Remove the highlight if it's applied
            {
                panel.HighlightPanelTitleBar = false;
                panel.HighlightWhenCollapsed = false;
            }
            else
            {
                if (isApplied)
                {
                    panel.HighlightWhenCollapsed = true;
                }

                if (isAppliedToSlideOut)
                {
                    panel.HighlightPanelTitleBar = true;
                }
            }
        }

        //Return true if the dialog launcher is highlighted by the specified id.
        private static bool SetDialogLauncherHighlight(RibbonItem item, string uid, HighlightMode mode)
        {
            DialogLauncher dialogLauncher = item as DialogLauncher;
            if (dialogLauncher == null)
            {
                return false;
            }

            // The launcher matches on MenuMacroId, not on Id.
            if (string.Equals(uid, dialogLauncher.MenuMacroId, StringComparison.OrdinalIgnoreCase))
            {
                dialogLauncher.Highlight = mode;
                return true;
            }
            return false;
        }

        private static bool SetRibbonItemHighlight(RibbonItem item, string uid, HighlightMode mode)
        {
            bool isHighlighted = false;
            // Checks run in order: an item that is a RibbonCommandButton is matched by macro id
            // before the split button test; anything else is matched by Id.
            if (item is RibbonCommandButton)
            {
                isHighlighted = SetCommandButtonHighlight(item as RibbonCommandButton, uid, mode);
            }
            else if (item is RibbonSplitButton)
            {
                isHighlighted = SetSplitButtonHighlight(item as RibbonSplitButton, uid, mode);//This also highlights child commands, so no need to apply separately
            }
            else
            {
                isHighlighted = SetItemHighlightById(item, uid, mode);
            }

            return isHighlighted;
        }

        //Return true when the MenuMacro of the CommandButton matches the specified id, such as INSERTPOINTCLOUD | RCSTARTSCANTRTING
        private static bool SetCommandButtonHighlight(RibbonCommandButton rcb , string uid, HighlightMode mode)
        {
            if (string.Equals(uid, rcb.MenuMacroId, StringComparison.OrdinalIgnoreCase))
            {
                rcb.Highlight = mode;
                return true;
            }
            return false;
        }

        //Set highlights for a SplitButton
        //Return true when the SplitButton or a command within the DropdownMenu of the SplitButton is highlighted by the specified id.
        private static bool SetSplitButtonHighlight(RibbonSplitButton rsb, string uid, HighlightMode mode)
        {
            bool isHighlighted = false;

            //Match the caller's id and the SplitButton's id
            if (string.Equals(uid, rsb.Id, StringComparison.OrdinalIgnoreCase))
            {
                rsb.Highlight = mode;
                isHighlighted = true;
            }

            //Match if the caller's id exists in one of the child of the DropdownMenu, such as the DynamicInput
            bool isSubItemHighlighted = false;
            foreach (RibbonItem item in rsb.Items)
            {
                RibbonCommandButton rcb = item as RibbonCommandButton;
                if (rcb != null)
                {
                    isSubItemHighlighted |= SetRibbonItemHighlight(rcb, uid, mode);
                }
            }

            //If a command has been highlighted within the dropdown menu, highlight the SplitButton itself.
            if (isSubItemHighlighted)
            {
                rsb.HighlightDropDown = (mode == HighlightMode.None ? HighlightMode.None : HighlightMode.Dim);
            }

            isHighlighted |= isSubItemHighlighted;

            return isHighlighted;
        }

        public static HighlightMode GetHighlightModeFromReason(bool isActive, string Reason)
        {
            HighlightMode mode = HighlightMode.None;
            // Inactive always yields None. Active with no reason yields Normal; otherwise Reason
            // must parse as a HighlightMode name or number, case-sensitive, and a parse failure
            // falls back to Normal, e.g. "Dim" gives Dim but "dim" gives Normal.
            if (isActive)
            {
                if (string.IsNullOrEmpty(Reason))
                {
                    mode = HighlightMode.Normal; //default value
                }
                else
                {
                    try
                    {
                        mode = (HighlightMode)Enum.Parse(typeof(HighlightMode), Reason);
                    }
                    catch (Exception)
                    {
                        mode = HighlightMode.Normal; //default value
                    }
                }
            }
            else
            {
                mode = HighlightMode.None;
            }

            return mode;
        }

        //Return true when match the id: Ribbon.Id
        private static bool SetItemHighlightById(RibbonItem item, string uid, HighlightMode mode)
        {
            if (string.Equals(uid, item.Id, StringComparison.OrdinalIgnoreCase))
            {
                item.Highlight = mode;
                return true;
            }
            return false;
        }

        #endregion

        #region Status Bar

        public static void SetStatusBarHighlight(string uid, HighlightMode mode)
        {
            if (highlightItemsStatusBar == null)
            {
                highlightItemsStatusBar = new Dictionary<string, HighlightMode>();
            }
            // Stored before applying so DynamicLinker_ModuleLoaded can replay it.
            highlightItemsStatusBar[uid] = mode;

            SetStatusBarHighlightInternal(uid, mode); // Allows highlighting all future status bar items with uid
        }

        private static void SetStatusBarHighlightInternal(string uid, HighlightMode mode)
        {
            // Before the status bar exists, the apply is deferred to StatusBarIsReady with uid and
            // mode captured; a sender that isn't an AppStatusBar leaves only the animation
            // bracket.
            if (StatusBarService.IsStatusBarCreated)
            {
                SetStatusBarHighlightInternal_Helper(StatusBarService.StatusBar as AppStatusBar, uid, mode);
            }
            else
            {
                StatusBarService.StatusBarIsReady += (object sender, EventArgs args) =>
               {
                   SetStatusBarHighlightInternal_Helper(sender as AppStatusBar, uid, mode);
               };
            }
        }

        private static void SetStatusBarHighlightInternal_Helper(AppStatusBar statusBar, string uid, HighlightMode mode)
        {
            // Set by a match anywhere in the bar, not just in additional items, and that decides
            // whether the customization popup is dimmed.
            bool bIsItemChanged = false;
            BadgeAnimationsManager.BeginAnimations();
            if (statusBar != null)
            {
                //check primary tray items
                foreach (TrayItem item in statusBar.TrayItems)
                {
                    bIsItemChanged |= SetStatusBarItemHighlight(item, uid, mode);
                }

                //check primary panes
                foreach (Pane item in statusBar.Panes)
                {
                    bIsItemChanged |= SetStatusBarPaneHighlight(item, uid, mode);
                }

                //check overflow panes
                foreach (Pane item in statusBar.OverflowPanes)
                {
                    bIsItemChanged |= SetStatusBarPaneHighlight(item, uid, mode);
                }

                //check additional items
                PopupPane cicItemsPopup = null;
                foreach (Pane item in statusBar.AdditionalItems)
                {
                    bIsItemChanged |= SetStatusBarPaneHighlight(item, uid, mode);

                    //need to set the Highlight property of the StatusBarItem that points to the CIC drop down menu.
                    PopupPane pane = item as PopupPane;
                    // If several additional items use a CustomizationItemsProvider, the last one
                    // found is the one dimmed.
                    if (pane != null && pane.ItemsProvider is Autodesk.AutoCAD.Windows.CustomizationItemsProvider)
                    {
                        cicItemsPopup = pane;
                    }
                }
                if (cicItemsPopup != null && bIsItemChanged)
                {
                    cicItemsPopup.Highlight = (mode == HighlightMode.None ? HighlightMode.None : HighlightMode.Dim);
                }
            }
            BadgeAnimationsManager.EndAnimations();
        }

        private static bool SetStatusBarItemHighlight(StatusBarItem sbitem, string uid, HighlightMode mode)
        {
            // Tray items match on HelpID; a null item never matches.
            if (sbitem != null && string.Equals(uid, sbitem.HelpID, StringComparison.OrdinalIgnoreCase))
            {
                sbitem.Highlight = mode;
                return true;
            }
            return false;
        }

        #endregion

        #region Custom

        public static void SetMFCDialogHighlight(string dialogName, int uid, bool show = true, HighlightMode mode = HighlightMode.None)
        {
            if(highlightItemsMFC == null) 
            {
                highlightItemsMFC = new Dictionary<string, List<HighlightItemInfo>>();
            }

            //check if contain key
            if(highlightItemsMFC.ContainsKey(dialogName))
            {
                if(show)
                {
                    //Check if already contains the item, then add
                    if (!highlightItemsMFC[dialogName].Any(item => item.ItemId == uid))
                    {
                        highlightItemsMFC[dialogName].Add(new HighlightItemInfo(uid, Convert.ToInt32(mode)));
                    }
                }
                else 
                {
                    //clear
                    highlightItemsMFC[dialogName].Clear();
                }
            }
            else if(show)
            {
                highlightItemsMFC[dialogName] = new List<HighlightItemInfo>
                {
                    new HighlightItemInfo(uid,Convert.ToInt32(mode))
                };
            }
        }

        public static List<HighlightItemInfo> GetMFCDialogHighlightItems(string dialogName)
        {
            // Returns the stored list itself, so a caller sees later changes; null for a null
            // name, no entries yet, or an unknown name.
            if (highlightItemsMFC != null && dialogName != null && highlightItemsMFC.ContainsKey(dialogName))
            {
                return highlightItemsMFC[dialogName];
            }
            return null;
        }

        public static void SetWinFormsDialogHighlight(string dialogName, string controlName, HighlightMode mode = HighlightMode.None)
        {
            if (highlightItemsWinForms == null)
            {
                highlightItemsWinForms = new Dictionary<string, Dictionary<string, int>>();
            }

            // The inner map is created on first use of a dialog name; after that each call
            // overwrites the control's mode.
            if (!highlightItemsWinForms.ContainsKey(dialogName))
            {
                highlightItemsWinForms.Add(dialogName, new Dictionary<string, int>());
            }
            highlightItemsWinForms[dialogName][controlName] = Convert.ToInt32(mode);
        }

        public static Dictionary<string, int> GetWinFormsDialogHighlightItems(string dialogName)
        {
            // Like the MFC getter, hands back the stored map itself or null.
            if (highlightItemsWinForms != null && dialogName != null && highlightItemsWinForms.ContainsKey(dialogName))
            {
                return highlightItemsWinForms[dialogName];
            }
            return null;
        }

        /// <summary>
        /// Per root type: the last seen root and, per uid, the resolved control, its adorner
        /// position and its requested mode. References are weak; a null control entry means not yet
        /// found under the current root.
        /// </summary>
        private class WPFHighlightData
        {
            public Type RootType { get; set; }
            public WeakReference<FrameworkElement> RootInstance { get; set; }
            public Dictionary<string, WeakReference<FrameworkElement>> ControlInstances { get; set; }
            public Dictionary<string, Util.AdornerPosition> ControlHighlightPositions { get; set; }
            public Dictionary<string, HighlightMode> ControlHighlightModes { get; set; }
        }

        public static bool SetWPFItemHighlight(Type controlType, string uid, HighlightMode mode, string position)
        {
            if (registeredHighlightTypes == null)
            {
                registeredHighlightTypes = new Dictionary<Type, WPFHighlightData>();
            }

            // Overlay is used when no position is given; a non-empty string must name an
            // AdornerPosition member, or Enum.Parse throws out of this method.
            Util.AdornerPosition adornerPosition = Util.AdornerPosition.Overlay;
            if (!string.IsNullOrEmpty(position))
            {
                adornerPosition = (Util.AdornerPosition)Enum.Parse(typeof(Util.AdornerPosition), position);
            }

            if (!registeredHighlightTypes.ContainsKey(controlType))
            {
                registeredHighlightTypes.Add(controlType, new WPFHighlightData
                {
                    RootType = controlType,
                    RootInstance = null,
                    ControlInstances = new Dictionary<string, WeakReference<FrameworkElement>>(),
                    ControlHighlightPositions = new Dictionary<string, Util.AdornerPosition>(),
                    ControlHighlightModes = new Dictionary<string, HighlightMode>()
                });

                // Window types are hooked on Loaded and UserControl types on SizeChanged; for any
                // other type no handler is registered, so its controls are never looked up.
                RoutedEvent routedEvent = null;
                if (typeof(Window).IsAssignableFrom(controlType))
                {
                    routedEvent = FrameworkElement.LoadedEvent;
                }
                else if (typeof(UserControl).IsAssignableFrom(controlType))
                {
                    routedEvent = FrameworkElement.SizeChangedEvent;
                }

                if (routedEvent != null)
                {
                    // Registered once per type, this class handler runs for every instance of that
                    // type and records the sender as the root.
                    EventManager.RegisterClassHandler(controlType, routedEvent, new RoutedEventHandler((object sender, RoutedEventArgs e) =>
                    {
                        FrameworkElement root = sender as FrameworkElement;

                        if (registeredHighlightTypes[controlType].RootInstance == null)
                        {
                            registeredHighlightTypes[controlType].RootInstance = new WeakReference<FrameworkElement>(root);
                        }
                        else
                        {
                            FrameworkElement target;
                            if (registeredHighlightTypes[controlType].RootInstance.TryGetTarget(out target))
                            {
                                if (target != sender)
                                {
                                    // This should not happen!
                                }
                            }
                            else
                            {
                                // The previous root was collected, so the new sender becomes the
                                // root and every control is marked unresolved to be searched for
                                // again under it.
                                registeredHighlightTypes[controlType].RootInstance = new WeakReference<FrameworkElement>(root);
                                foreach (string key in registeredHighlightTypes[controlType].ControlInstances.Keys.ToList())
                                {
                                    registeredHighlightTypes[controlType].ControlInstances[key] = null;
                                }
                            }
                        }

                        // Each unresolved uid is searched under the root; a found control is
                        // stored weakly and highlighted with its stored mode and position, while a
                        // miss stays null and is retried on the next event.
                        foreach (string uid in registeredHighlightTypes[controlType].ControlInstances.Keys.ToList())
                        {
                            if (registeredHighlightTypes[controlType].ControlInstances[uid] == null)
                            {
                                FrameworkElement item = Util.FindChildByUID(root, uid) as FrameworkElement;
                                if (item != null)
                                {
                                    registeredHighlightTypes[controlType].ControlInstances[uid] = new WeakReference<FrameworkElement>(item);
                                    UIHighlighter.Highlight(item,
                                        registeredHighlightTypes[controlType].ControlHighlightModes[uid] != HighlightMode.None,
                                        UIHighlighter.AdornerType.Dependency,
                                        registeredHighlightTypes[controlType].ControlHighlightPositions[uid]);
                                }
                            }
                        }
                    }
                    ));
                }
            }

            // The position is fixed by the first call for a uid; later calls change only the mode.
            if (!registeredHighlightTypes[controlType].ControlInstances.ContainsKey(uid))
            {
                registeredHighlightTypes[controlType].ControlInstances.Add(uid, null);
                registeredHighlightTypes[controlType].ControlHighlightPositions.Add(uid, adornerPosition);
            }
            registeredHighlightTypes[controlType].ControlHighlightModes[uid] = mode;

            // We know at least one instance of controlType is loaded,
            // We can call UIHighlighter.Highlight in case the control is loaded before this function is called,
            // Otherwise, the call will be executed from the Highlight function
            foreach (var entry in registeredHighlightTypes.Where(x => x.Key == controlType))
            {
                // Immediate apply needs a live root and every uid of the type resolved; e.g. a uid
                // added after the window loaded is still null, so nothing is drawn now and the
                // next Loaded or SizeChanged event applies it.
                if (entry.Value.RootInstance != null)
                {
                    FrameworkElement root = null;

                    if (entry.Value.RootInstance.TryGetTarget(out root))
                    {
                        // Only when all controls have been found
                        if (!entry.Value.ControlInstances.Values.Any(x => x == null))
                        {
                            foreach (var instance in entry.Value.ControlInstances.Where(x => x.Key == uid))
                            {
                                FrameworkElement item = null;
                                // Only this uid's control is reapplied; a collected control is
                                // skipped.
                                if (instance.Value.TryGetTarget(out item))
                                {
                                    UIHighlighter.Highlight(item,
                                        mode != HighlightMode.None,
                                        UIHighlighter.AdornerType.Dependency,
                                        entry.Value.ControlHighlightPositions[instance.Key]);
                                }
                            }
                        }
                    }
                    else
                    {
                        // The window was closed: find its controls again when it is loaded next.
                        entry.Value.RootInstance = null;
                        foreach (string key in entry.Value.ControlInstances.Keys.ToList())
                        {
                            entry.Value.ControlInstances[key] = null;
                        }
                    }
                }
            }

            // The result is true even when nothing could be applied yet.
            return true;
        }

        #endregion
    }
}
