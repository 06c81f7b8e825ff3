/*
 * Keeps a ShowNew highlight on/off state in sync with the *SHOWNEWSTATE system variable and
 * applies highlights to the UI items listed in the product update info. The static constructor
 * reads the starting state, subscribes to SHOWNEWSTATE changes and prepares a timer that runs
 * RefreshHighlights. A SHOWNEW prompt answer or a system variable change leads to BeginHighlight.
 * BeginHighlight turns on persistent badge animations, writes the state back and refreshes;
 * RefreshHighlights then turns persistent animations off. Each highlight item is sent to
 * Highlighter by its kind: WPF, MFC or WinForms.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Windows.Data;
using Autodesk.Windows;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Threading;
using Autodesk.Internal.Windows;

namespace Autodesk.AutoCAD.AcSeamless
{
    internal static class Highlight
    {
        /// <summary>
        /// Values 0 and 1 let the state be cast to int for the system variable and XORed to pick a
        /// prompt keyword.
        /// </summary>
        internal enum HighlightState
        {
            Off = 0,
            On = 1
        }
        /// <summary>
        /// Both events are raised with the current HighlightState value as sender.
        /// </summary>
        public static event EventHandler HighlightStateChanged;
        public static event EventHandler HighlightRefreshed;

        private static HighlightState highlightState;
        private static DispatcherTimer delayedRefreshTimer;

        /// <summary>
        /// Defaults to On when the system variable cannot be read; any value above 0 means On.
        /// </summary>
        static Highlight()
        {
            highlightState = HighlightState.On;
            var curState = Application.GetSystemVariable("*SHOWNEWSTATE");
            if (curState != null)
            {
                highlightState = Convert.ToInt32(curState) > 0 ? HighlightState.On : HighlightState.Off;
            }

            var sv = ApplicationServices.Application.UIBindings.SystemVariables["SHOWNEWSTATE"];
            if (sv != null)
            {
                sv.PropertyChanged += ShowNewStateSystemVariableChanged;
            }

            // The 1000 ms interval is the default and is replaced by RefreshHighlightsDelayed.
            delayedRefreshTimer = new DispatcherTimer();
            delayedRefreshTimer.Interval = TimeSpan.FromMilliseconds(1000);
            delayedRefreshTimer.Tick += new EventHandler(StartupDelayTimer_Tick);
        }

        private static void StartupDelayTimer_Tick(object sender, EventArgs e)
        {
            // Stops the timer and detaches itself, so this handler runs at most once.
            var timer = sender as DispatcherTimer;
            if (timer != null)
            {
                timer.Stop();
                delayedRefreshTimer.Tick -= StartupDelayTimer_Tick;
                RefreshHighlights();
            }
        }

        public static void Initialize()
        {
            if (AcSeamless.SeamlessObj != null)
            {
                // A newly present update forces On; otherwise the current state is kept.
                highlightState = AcSeamless.SeamlessObj.ProductUpdateInfo.NewUpdatePresent || highlightState == HighlightState.On
                    ? HighlightState.On
                    : HighlightState.Off;
            }

            RefreshHighlightStates();
        }

        public static void BeginHighlight()
        {
            // Persistent animations stay on only for this refresh, because RefreshHighlights
            // switches them off at its end.
            BadgeAnimationsManager.EnablePersistentAnimations();
            RefreshHighlightStates();
            RefreshHighlights();
        }

        public static void ShowNew()
        {
            var promptKeywords = new List<string>() { Commands.ShowNewOptionOn, Commands.ShowNewOptionOff };
            var globalPromptKeywords = new List<string>() { "Yes", "No" };
            // XOR with 1 maps On (1) to index 0 ("Yes") and Off (0) to index 1 ("No"), so the
            // default answer matches the current state.
            var keywordsResult = PromptForKeywordSelection(Commands.ShowNewPrompt, promptKeywords, globalPromptKeywords, true, globalPromptKeywords[((int)highlightState) ^ 1]);
            if (keywordsResult.Status != PromptStatus.OK)
            {
                return;
            }

            // Compares against the global keyword, so the result does not depend on the displayed
            // option text.
            highlightState = keywordsResult.StringResult == "Yes" ? HighlightState.On : HighlightState.Off;

            BeginHighlight();
        }

        public static void RefreshHighlightsDelayed(double delay_in_ms)
        {
            // Shares the single timer, so a new call resets the interval used by the next tick.
            delayedRefreshTimer.Interval = TimeSpan.FromMilliseconds(delay_in_ms);
            delayedRefreshTimer.Start();
        }

        public static void RefreshHighlights()
        {
            if (AcSeamless.SeamlessObj != null)
            {
                var updates = AcSeamless.SeamlessObj.ProductUpdateInfo;
                if (updates != null)
                {
                    var isActive = highlightState == HighlightState.On;

                    // The help button is highlighted only for a first update that is present and
                    // has not been shown yet.
                    if (!updates.FirstUpdateShown && updates.IsFirstUpdate && updates.UpdatePresent)
                    {
                        Highlighter.SetHelpButtonHighlight(isActive);
                    }

                    foreach (var item in updates.HighlightItems)
                    {
                        highlightItem(item, isActive);
                    }
                }

                if (HighlightRefreshed != null)
                {
                    HighlightRefreshed(highlightState, new EventArgs());
                }
            }

            // Runs even when no seamless object exists, so persistent animations always end here.
            BadgeAnimationsManager.DisablePersistentAnimations();
        }

        private static void highlightItem(HighlightItem hi, bool isActive)
        {
            // The highlight mode is derived from both the on/off state and the item's reason.
            Autodesk.Internal.Windows.HighlightMode mode = Highlighter.GetHighlightModeFromReason(isActive, hi.Reason);

            if (hi.ItemType == ItemTypes.WPF)
            {
                Type ribItemType = null;
                try
                {
                    if (!String.IsNullOrEmpty(hi.TypeName))
                    {
                        // throwOnError is true, so a type name that cannot be resolved skips the
                        // item.
                        ribItemType = Type.GetType(hi.TypeName, true);
                    }
                }
                catch (Exception)
                {
                    return;
                }
                if (ribItemType == null)
                {
                    return;
                }

                string elementId = null;
                // Command buttons and dialog launchers use the macro id, split buttons use the
                // element id, and all other types use Id.
                if (ribItemType == typeof(RibbonCommandButton) || ribItemType == typeof(RibbonDialogBoxLauncher))
                {
                    elementId = hi.MenuMacroID;
                }
                else if (ribItemType == typeof(RibbonSplitButton))
                {
                    elementId = hi.ElementID;
                }
                else
                {
                    elementId = hi.Id;
                }

                // The type's namespace picks the route: Customization types go to the ribbon by
                // element id, StatusBar types go by HelpID with errors ignored, and all others go
                // to the generic WPF item path with the item's position.
                if (ribItemType.Namespace.Contains("Customization") && !String.IsNullOrEmpty(elementId))
                {
                    Highlighter.SetRibbonHighlight(elementId, mode);
                }
                else if (ribItemType.Namespace.Contains("StatusBar") && !String.IsNullOrEmpty(hi.HelpID))
                {
                    try
                    {
                        Highlighter.SetStatusBarHighlight(hi.HelpID, mode);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (!String.IsNullOrEmpty(elementId))
                {
                    Highlighter.SetWPFItemHighlight(ribItemType, elementId, mode, hi.Position);
                }
            }
            else if (hi.ItemType == ItemTypes.MFC && hi.Id != null && hi.DialogId != null)
            {
                // Id must be numeric text, because Convert.ToInt32 throws otherwise.
                Highlighter.SetMFCDialogHighlight(hi.DialogId, Convert.ToInt32(hi.Id), isActive, mode);
            }
            else if (hi.ItemType == ItemTypes.WinForms && hi.Id != null && hi.DialogId != null)
            {
                Highlighter.SetWinFormsDialogHighlight(hi.DialogId, hi.Id, mode);
            }
        }

        private static void RefreshHighlightStates()
        {
            // Writes 0 for Off and 1 for On.
            Application.SetSystemVariable("*SHOWNEWSTATE", (int)highlightState);
        }

        /// <summary>
        /// Default parameters let it be called directly as well as from PropertyChanged.
        /// </summary>
        private static void ShowNewStateSystemVariableChanged(object sender = null, PropertyChangedEventArgs e = null)
        {
            var state = Application.GetSystemVariable("*SHOWNEWSTATE");
            if (state != null)
            {
                HighlightState newState = Convert.ToInt32(state) > 0 ? HighlightState.On : HighlightState.Off;

                // Acts only on a real change, which also makes the later write-back of the same
                // value inside BeginHighlight a no-op.
                if (newState != highlightState)
                {
                    highlightState = newState;

                    if (CipUtils.Instance().IsOperational())
                    {
                        if (Updates.CurrentProductUpdateState.HasValue)
                        {
                            if (Updates.CurrentProductUpdateState.Value.LastUpdate.HasValue)
                            {
                                Dictionary<string, string> attr = new Dictionary<string, string>();
                                // The attribute value is the state and the time since the last
                                // update, for example "On:2.03:00:00" for two days and three
                                // hours.
                                attr.Add(
                                    CipUtils.Instance().getMacroString("ACCIP_ATTRIBUTE_SEAMLESS_HIGHLIGHT_STATE"),
                                    String.Format("{0}:{1}",
                                        highlightState.ToString(),
                                        (DateTime.Now - Updates.CurrentProductUpdateState.Value.LastUpdate.Value).ToString()
                                    )
                                );
                                CipUtils.Instance().WaypointReachedWithAttributes(
                                    CipUtils.Instance().getMacroString("ACCIP_WAYPOINT_SEAMLESS_HIGHLIGHT"),
                                    CipUtils.Instance().getMacroString("ACCIP_STATE_SEAMLESS_HIGHLIGHT"),
                                    attr
                                );
                            }
                        }
                    }
                    BeginHighlight();
                    if (HighlightStateChanged != null)
                    {
                        HighlightStateChanged(highlightState, new EventArgs());
                    }
                }
            }
        }

        //Prompts user with specified message and keywords.
        private static PromptResult PromptForKeywordSelection(string promptMessage, IEnumerable<string> keywords, IEnumerable<string> globalKeywords, bool allowNone, string defaultKeyword = "")
        {
            // Needs an active document; its editor shows the prompt.
            Editor editor = Application.DocumentManager.MdiActiveDocument.Editor;

            PromptKeywordOptions keywordOptions = new PromptKeywordOptions
                (promptMessage)
            {
                AllowNone = allowNone
            };

            IEnumerator<string> keywordIterator = keywords.GetEnumerator();
            IEnumerator<string> globalKeywordIterator = globalKeywords.GetEnumerator();

            // Pairs keywords by position, the global name with the displayed text, and stops at
            // the end of the shorter list.
            while (keywordIterator.MoveNext() && globalKeywordIterator.MoveNext())
            {
                keywordOptions.Keywords.Add(globalKeywordIterator.Current, keywordIterator.Current);
            }
            if( !String.IsNullOrEmpty(defaultKeyword) )
            {
                // An empty default leaves the prompt with no default keyword.
                keywordOptions.Keywords.Default = defaultKeyword;
            }
            return editor.GetKeywords(keywordOptions);
        }
    }
}
