/*
 * Loads a customization file and checks its ribbon, workspace and ID data against a set of
 * placement and versioning rules, collecting readable messages. The constructor loads the file
 * into CUISource, and ValidateCUIX then finds every method marked with ValidationMethod by
 * reflection and runs it against one shared StringBuilder. Each check reads CUISource and appends
 * its own messages, and the returned bools are combined into one overall result. Most rules
 * concern items whose Revision.UpdateVersion is above 0: their ordering, their separators and
 * their parents. A per-UpdateVersion element count is appended at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Autodesk.AutoCAD.Customization;

namespace Autodesk.AutoCAD.AcSeamless
{
    /// <summary>
    /// Assorted validators. They verify the cuix against common requirements such as not
    /// having invalid ElementID, mixing different UpdateType in one panel, orders/placement of RowPanels/Rows/Buttons,
    /// missing items and etc.
    /// </summary>
    internal class RibbonValidator
    {
        /// <summary>
        /// Loaded customization data; stays null when loading failed, which ValidateCUIX checks
        /// before any validator runs.
        /// </summary>
        CustomizationSection CUISource = null;
        public RibbonValidator(string srcFile)
        {
            // Any exception from loading is swallowed so construction never throws; the failure
            // only shows up as a null CUISource, an info log entry, and the load-failure string
            // from ValidateCUIX.
            try
            {
                CUISource = new CustomizationSection(srcFile);
            }
            catch (System.Exception)
            {
                CUISource = null;
            }

            if (CUISource == null)
            {
                Logger.Log(Logger.Level.Info, "Invalid or missing CUI file");
            }
        }

        public string ValidateCUIX()
        {
            if (CUISource == null)
            {
                return "CUI load Failed.";
            }

            // Both public and non-public instance methods are included because the validators are
            // internal; they run in the order reflection returns them, so the order of messages
            // follows that order and not the order in the source.
            var methods = typeof(RibbonValidator).GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                .Where(x => x.GetCustomAttribute(typeof(ValidationMethod)) != null);
            // Parse errors from loading count as failures up front and are written first, so they
            // appear before any validator output.
            var valid = CUISource.CUIParseError == null || CUISource.CUIParseError.Count == 0;
            var msgs = new StringBuilder();
            if (CUISource.CUIParseError != null)
            {
                foreach (var s in CUISource.CUIParseError)
                {
                    msgs.AppendLine(s);
                }
            }
            foreach (var m in methods)
            {
                // Bool-returning validators receive the shared builder; `&=` on bool still
                // evaluates the call, so every validator runs even after an earlier one failed.
                // Methods with other return types are invoked with no arguments.
                if (m.ReturnType == typeof(bool))
                {
                    valid &= (bool)m.Invoke(this, new object[] { msgs });
                }
                else
                {
                    m.Invoke(this, null);
                }
            }
            // "No Error" is added only when the parse errors and all validators passed; the
            // statistics below are appended either way.
            if (valid) msgs.AppendLine("No Error");
            msgs.AppendLine();
            msgs.AppendLine("[TI]CUIX Statistics:");
            // Elements with no Revision are grouped under version 0. For example, three elements
            // at UpdateVersion 1 and two at 2 give the lines "UpdateVersion 1 - 3 Elements" and
            // "UpdateVersion 2 - 5"... rather "UpdateVersion 2 - 2 Elements".
            var updateElements = RibbonHelper.GetUpdateElements(CUISource)?.GroupBy(i => i.Revision?.UpdateVersion ?? 0);
            if (updateElements == null || updateElements.Count() == 0)
            {
                msgs.AppendLine("[TI]No update elements");
            }
            else
            {
                foreach (var updateVersion in updateElements)
                {
                    msgs.AppendLine($"[TI]\tUpdateVersion {updateVersion.Key} - {updateVersion.Count()} Elements");
                }
            }
            return msgs.ToString();
        }

        [ValidationMethod]
        internal bool ValidateHelper_ElementID(StringBuilder msgs)
        {
            var valid = true;
            // Collects elements whose ElementID is null or empty, then reports each one through
            // its nearest ancestor that has an ID.
            var emptyIDs = RibbonHelper.RecurseCUIElements(CUISource, x => string.IsNullOrEmpty(x.ElementID), false);

            if (emptyIDs.Count > 0)
            {
                foreach (var item in emptyIDs)
                {
                    CustomizationElement parent = null;
                    do
                    {
                        // Climbs one level per pass, starting from the item itself; the first
                        // ancestor with a non-empty ID is named and the climb stops. If no
                        // ancestor has an ID, nothing is printed for that item, but the result is
                        // still false.
                        parent = (parent ?? item).Parent as CustomizationElement;
                        if(parent != null && !string.IsNullOrEmpty(parent.ElementID))
                        {
                            msgs.AppendFormat("{0} has a child with null ElementID\n", parent.ElementID);
                            break;
                        }
                    }
                    while (parent != null);
                }
                valid = false;
            }
            // Every element's ID is grouped, so any ID seen twice or more is listed once; null or
            // empty IDs that repeat form a group too and are reported here as well.
            var dupIDs = RibbonHelper.RecurseCUIElements(CUISource, x => true, false)
                .Select(x => x.ElementID)
                .GroupBy(x => x)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key);
            if (dupIDs.Count() > 0)
            {
                foreach (var dupID in dupIDs)
                {
                    msgs.AppendFormat("{0} is a duplicated ElementID\n", dupID);
                }
                valid = false;
            }
            return valid;
        }

        [ValidationMethod]
        internal bool ValidateHelper_Subpanel(StringBuilder msgs)
        {
            // The result is measured by whether this method appended anything, so every message
            // below counts as a failure without a separate flag.
            var msgsLength = msgs.Length;
            var updateElements = RibbonHelper.GetUpdateElements(CUISource);
            if (updateElements.Count > 0)
            {
                foreach (var element in updateElements.Cast<RibbonItem>())
                {
                    if (element is RibbonRowPanel)
                    {
                        if (element.Parent == null)
                            msgs.AppendFormat("{0} does not have a valid Parent.\n", element.ElementID);
                        else if((element.Parent is RibbonRow) == false)
                        {
                            msgs.AppendFormat("{0}'s Parent must be of type RibbonRow.\n", element.ElementID);
                        }
                        else
                        {
                            // Only checked when the row panel itself is an update (version above
                            // 0); a parent without a Revision counts as 0, so it fails against any
                            // update child.
                            if (element.Revision.UpdateVersion > 0 && (((RibbonItem)element.Parent).Revision?.UpdateVersion ?? 0) < element.Revision.UpdateVersion)
                            {
                                msgs.AppendFormat("{0}'s Parent must share the same or larger Revision.\n", element.ElementID);
                            }
                            // The parent row's children are read through a reflected "Items"
                            // property; if that property is absent or not a RibbonItemCollection,
                            // the sibling checks are skipped.
                            var itemsProp = element.Parent.GetType().GetProperty("Items");
                            if (itemsProp != null)
                            {
                                var siblings = itemsProp.GetValue(element.Parent) as RibbonItemCollection;
                                if (siblings != null)
                                {
                                    var litems = siblings.Cast<RibbonItem>();
                                    // Sibling checks differ depending on whether this element is
                                    // the first RibbonRowPanel in the row or a later one.
                                    if (litems.First(x => x is RibbonRowPanel) != element)
                                    {
                                        var rowPanels = litems.Where(x => x is RibbonRowPanel);
                                        int updateVersion = 0;
                                        // Row panels must not go down in UpdateVersion from left
                                        // to right. With versions 0, 1, 0 the third panel is
                                        // reported. A panel with no Revision is reported and
                                        // leaves the running version unchanged.
                                        foreach (var panel in rowPanels)
                                        {
                                            if (panel.Revision != null)
                                            {
                                                if (panel.Revision.UpdateVersion < updateVersion)
                                                {
                                                    msgs.AppendFormat("{0} is out of order. Update Panels are expected to be appended.\n", panel.ElementID);
                                                }
                                                updateVersion = panel.Revision.UpdateVersion;
                                            }
                                            else
                                            {
                                                msgs.AppendFormat("{0} does not have a Revision defined.\n", panel.ElementID);
                                            }
                                        }
                                        // Scans the row left to right: before an update separator
                                        // it records whether a RibbonRowPanel was seen, and after
                                        // one it accepts only RibbonRowPanels. So [RowPanel,
                                        // Separator(v1), RowPanel] passes, while [Button,
                                        // Separator(v1)] reports the separator.
                                        var metSeparator = false;
                                        bool metRowPanels = false;
                                        foreach (var child in litems)
                                        {
                                            if (child is RibbonSeparator && child.Revision != null && child.Revision.UpdateVersion > 0 )
                                            {
                                                metSeparator = true;
                                                if (metRowPanels == false)
                                                {
                                                    msgs.AppendFormat("A RibbonSeparator({0}) used to append update RibbonRowPanels must be preceded by at least one RibbonRowPanel.\n", child.ElementID);
                                                }
                                            }
                                            else if (metSeparator == false)
                                            {
                                                metRowPanels |= child is RibbonRowPanel;
                                            }
                                            else if (metRowPanels && metSeparator && !(child is RibbonRowPanel))
                                            {
                                                msgs.AppendFormat("{0}: Only RibbonRowPanels should be found after an update RibbonSeparator.\n", child.ElementID);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // For the first row panel, only the item directly before
                                        // it is checked. With [Separator, RowPanel] the separator
                                        // is called redundant. With [Button, RowPanel], or [X,
                                        // Separator, RowPanel] where idx is 1, the siblings are
                                        // reported as needing to move into a RibbonRowPanel.
                                        var idx = siblings.IndexOf(element) - 1;
                                        var sib = idx >= 0 ? siblings[idx] : null;
                                        if (idx == 0 && sib is RibbonSeparator)
                                        {
                                            msgs.AppendFormat("{0}'s separator is redundant.\n", element.ElementID);
                                        }
                                        else if (sib != null)
                                        {
                                            msgs.AppendFormat("{0}'s sibling RibbonItems needs to be moved to a RibbonRowPanel.\n", element.ElementID);
                                        }

                                    }
                                }
                            }
                        }
                    }
                    else if (element is RibbonRow)
                    {
                        // A RibbonRow update is accepted under a RibbonRowPanel or directly under
                        // a RibbonPanelSource.
                        if (!(element.Parent is RibbonRowPanel || element.Parent is RibbonPanelSource))
                            msgs.AppendFormat("{0}'s Parent must be of type RibbonRowPanel.\n", element.ElementID);
                    }
                }
            }
            return msgs.Length == msgsLength;
        }

        [ValidationMethod]
        internal bool ValidateHelper_UpdateVersion(StringBuilder msgs)
        {
            var updateElements = RibbonHelper.GetUpdateElements(CUISource);
            var valid = true;
            foreach (var element in updateElements.Cast<RibbonItem>())
            {
                // Walks from the update element up through every ancestor that is a RibbonItem;
                // ancestors without a Revision are passed over, but the walk continues above them.
                for (RibbonItem curElement = element; curElement != null; curElement = curElement.Parent as RibbonItem)
                {
                    if (curElement.Revision != null && curElement != element)
                    {
                        // An ancestor with a Revision must be at least as new as the update below
                        // it. A parent at version 1 over a child at version 2 is reported, once
                        // for each such update descendant.
                        if (curElement.Revision.UpdateVersion < element.Revision.UpdateVersion)
                        {
                            msgs.AppendFormat("{0} has an update child, hence needs to be updated with the same or greater UpdateVersion\n", curElement.ElementID);
                            valid = false;
                        }
                        // The ancestor's own UpdateVersion must equal the largest version
                        // RibbonHelper.Flatten yields for it, with a null Revision counted as 0.
                        // This means its version has to be justified by some item at exactly that
                        // version.
                        var maxVersion = RibbonHelper.Flatten(curElement).Max(x => x.Revision == null ? 0 : x.Revision.UpdateVersion);
                        if (curElement.Revision.UpdateVersion != maxVersion)
                        {
                            msgs.AppendFormat("{0} does not have a child with an equal UpdateVersion\n", curElement.ElementID);
                            valid = false;
                        }
                    }
                }
            }
            return valid;
        }

        [ValidationMethod]
        internal bool ValidateHelper_RibbonBreakPanel(StringBuilder msgs)
        {
            var valid = true;
            foreach (var item in CUISource.MenuGroup.RibbonRoot.RibbonPanelSources)
            {
                // A panel source may hold at most one RibbonPanelBreak among the items FindElement
                // finds in its Items.
                if (RibbonHelper.FindElement<RibbonPanelBreak>((item as RibbonPanelSource).Items).Count() > 1)
                {
                    msgs.AppendFormat("{0} has more than one RibbonPanelBreak\n", (item as RibbonPanelSource).ElementID);
                    valid = false;
                }
            }
            return valid;
        }

        [ValidationMethod]
        internal bool ValidateHelper_Slideout(StringBuilder msgs)
        {
            var valid = true;
            foreach (var panel in CUISource.MenuGroup.RibbonRoot.RibbonPanelSources)
            {
                // Items after the first RibbonPanelBreak form the slideout part of the panel; only
                // those are checked, and each must be a RibbonRow.
                bool slideout = false;
                foreach (var item in (panel as RibbonPanelSource).Items)
                {
                    if (item is RibbonPanelBreak)
                    {
                        slideout = true;
                        continue;
                    }
                    else if (slideout)
                    {
                        var row = item as RibbonRow;
                        if (row != null)
                        {
                            var flattened = RibbonHelper.Flatten(row);
                            // A row that is not itself an update (no Revision or version 0) must
                            // contain no flattened item with a version above 0; the message gives
                            // how many there are.
                            if (row.Revision == null || row.Revision.UpdateVersion == 0)
                            {
                                var updatedItems = flattened.Where(x => x.Revision != null && x.Revision.UpdateVersion > 0);
                                if (updatedItems.Count() > 0)
                                {
                                    msgs.AppendFormat("{0} is not marked for update but contains {1} updated items\n", row.ElementID, updatedItems.Count());
                                    valid = false;
                                }
                            }
                            else
                            {
                                var changedItems = flattened.Where(x => x.Revision != null && x.Revision.UpdateVersion > 0);
                                // An update row whose flattened items are not all updates fails
                                // unless the updates are accounted for by updated split buttons.
                                if (changedItems.Count() < flattened.Count)
                                {
                                    var splitButtons = changedItems.Where(x => x is RibbonSplitButton);
                                    var hasSplits = splitButtons.Count() > 0;
                                    if (hasSplits)
                                    {
                                        // splitCount is the number of updated split buttons plus
                                        // all of their children, whatever the children's
                                        // revisions. For example, one updated split button with
                                        // two children gives 1 + 2 = 3.
                                        var splitCount = splitButtons.Count();
                                        foreach (var item2 in splitButtons)
                                        {
                                            if (item2.Revision.UpdateVersion > 0)
                                            {
                                                splitCount += (item2 as RibbonSplitButton).Items.Count;
                                            }
                                        }
                                        // When the changed items are exactly those split buttons
                                        // and children, any split button whose children are all
                                        // updates clears hasSplits and the row is reported. If the
                                        // counts differ, hasSplits stays true and the row passes.
                                        if (changedItems.Count() == splitCount)
                                        {
                                            foreach (var split in splitButtons)
                                            {
                                                var items = (split as RibbonSplitButton).Items.Cast<RibbonItem>();
                                                if (items.Where(y => y.Revision != null && y.Revision.UpdateVersion > 0).Count() == items.Count())
                                                {
                                                    hasSplits = false;
                                                }
                                            }
                                        }
                                    }
                                    if (!hasSplits)
                                    {
                                        msgs.AppendFormat("{0}: New RibbonItems must be added to a new row.\n", row.ElementID);
                                        valid = false;
                                        continue;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Any non-row item after the break is reported under the panel's ID,
                            // once per such item.
                            msgs.AppendFormat("{0} is not specified inside a RibbonRow\n", (panel as RibbonPanelSource).ElementID);
                            valid = false;
                            continue;
                        }
                    }
                }
            }
            return valid;
        }

        [ValidationMethod]
        internal bool ValidateHelper_DropDowns(StringBuilder msgs)
        {
            var valid = true;
            // Only split buttons that are themselves updates are checked; the third argument here
            // is true, unlike the other RecurseCUIElements calls.
            var splits = RibbonHelper.RecurseCUIElements(CUISource, x => x is RibbonSplitButton, true)
                .Cast<RibbonSplitButton>()
                .Where(x => x.Revision != null && x.Revision.UpdateVersion > 0);
            foreach (var split in splits)
            {
                if (split.Items == null)
                {
                    msgs.AppendFormat("{0}: RibbonSplitButton has no child buttons.\n", split.ElementID);
                    valid = false;
                    continue;
                }
                var items = split.Items.Cast<RibbonItem>().ToList();
                // The last update separator inside the split button decides where update children
                // must sit; the separator also counts among updatedItems.
                var separator = items.LastOrDefault(x => x is RibbonSeparator && x.Revision != null && x.Revision.UpdateVersion > 0);
                var updatedItems = items.Where(x => x.Revision != null && x.Revision.UpdateVersion > 0);
                // Without an update separator, each updated child is reported unless its
                // UpdateType is Renamed, since a rename needs no separator.
                if (separator == null && updatedItems.Count() > 0)
                {
                    foreach (var item in updatedItems)
                    {
                        if (item.Revision.UpdateType != UpdateType.Renamed)
                        {
                            msgs.AppendFormat("{0}: RibbonSplitButton requires a separator placed before {1}.\n", split.ElementID, item.ElementID);
                            valid = false;
                        }
                    }
                    continue;
                }
                else if (separator != null && updatedItems.Count() == 0)
                {
                    msgs.AppendFormat("{0}: RibbonSplitButton has an update separator but no update items.\n", split.ElementID);
                    valid = false;
                    continue;
                }
                else if (separator != null)
                {
                    // Every update child must come after the last update separator. With [A,
                    // Sep(v1), B(v1)], B at index 2 passes; with [A(v1), Sep(v1)], A at index 0 is
                    // before index 1 and is reported.
                    var sepIdx = items.LastIndexOf(separator);
                    foreach (var item in updatedItems)
                    {
                        if (items.IndexOf(item) < sepIdx)
                        {
                            msgs.AppendFormat("{0}: RibbonItem needs to be placed after update separator.\n", item.ElementID);
                            valid = false;
                            continue;
                        }
                    }
                }
            }
            return valid;
        }

        [ValidationMethod]
        internal bool ValidateHelper_RibbonRow(StringBuilder msgs)
        {
            var valid = true;
            var updateElements = RibbonHelper.GetUpdateElements(CUISource);
            if (updateElements.Count > 0)
            {
                // Checks each update RibbonRow's direct children in order; n_affected counts the
                // children that are updates.
                foreach (var row in updateElements.Cast<RibbonItem>().Where(x => x is RibbonRow))
                {
                    var row_obj = row as RibbonRow;
                    var n_affected = 0;
                    var directChildModifications = new List<RibbonItem>();
                    RibbonSeparator separator = null;
                    foreach (var element in row_obj.Items.Cast<RibbonItem>())
                    {
                        if (element.Revision != null && element.Revision.UpdateVersion > 0)
                        {
                            n_affected += 1;
                            if (element is RibbonSeparator)
                            {
                                // Remembers the most recent update separator; update subpanels
                                // that come before any update separator are reported.
                                separator = element as RibbonSeparator;
                            }
                            else if (element is AbstractRibbonSubPanel)
                            {
                                if (separator == null)
                                {
                                    msgs.AppendFormat("{0} needs to be delivered after a RibbonSeparator\n", element.ElementID);
                                    valid = false;
                                }
                            }
                            else if (!(element is RibbonSplitButton))
                            {
                                // Plain updated items, anything other than a separator, subpanel
                                // or split button, are kept to be judged after the scan.
                                directChildModifications.Add(element);
                            }
                        }
                        else
                        {
                            // Once an update separator has been seen, every later non-update child
                            // reports that separator, because the separator has to sit at the end
                            // with the updates after it.
                            if (separator != null)
                            {
                                msgs.AppendFormat("{0} needs to be delivered at the end of the row before other update elements.\n", separator.ElementID);
                                valid = false;
                            }
                        }
                    }
                    foreach (var child in directChildModifications)
                    {
                        // Plain updated items are accepted only when every child of the row is an
                        // update. With 3 children of which 2 are updated buttons, 3 > 2 and both
                        // buttons are reported.
                        if (row_obj.Items.Count > n_affected)
                        {
                            msgs.AppendFormat("{0} needs to be delivered in a SubPanel or FoldPanel.\n", child.ElementID);
                            valid = false;
                        }
                    }
                }
            }
            return valid;
        }

        [ValidationMethod]
        internal bool ValidateHelper_UserVersion(StringBuilder msgs)
        {
            // Any element with UserVersion above 0 is reported, and the method fails when at least
            // one is found.
            var userModified = RibbonHelper.RecurseCUIElements(CUISource, x => x.Revision != null && x.Revision.UserVersion > 0, false);
            foreach (var element in userModified)
            {
                msgs.AppendFormat("{0} is marked as user modified. It should not be. Use attribute UpdateType=\"Modified\" if so desired.\n", element.ElementID);
            }
            return userModified == null || userModified.Count == 0;
        }

        [ValidationMethod]
        internal bool ValidateHelper_WorkspaceTabs(StringBuilder msgs)
        {
            var valid = true;
            // Check existing references
            if (CUISource.Workspaces != null)
            {
                foreach (var ws in CUISource.Workspaces)
                {
                    foreach (WSRibbonTabSourceReference tab in ((Workspace)ws).WorkspaceRibbonRoot.WorkspaceTabs)
                    {
                        // A tab reference whose TabId is not in UIDTable is reported, and its
                        // panel references are skipped.
                        if (!CUISource.UIDTable.Contains(tab.TabId))
                        {
                            msgs.AppendFormat("Tab {0} referenced by Workspace but does not exist.\n", tab.TabId);
                            valid = false;
                            continue;
                        }
                        var refs = tab.Panels.Cast<WSRibbonPanelSourceReference>();
                        var metNewReference = false;
                        // Panel references are walked from last to first, and each PanelId must
                        // exist in UIDTable. metNewReference stays true while the walk is inside
                        // an unbroken run of new references (updates other than Renamed) at the
                        // end.
                        foreach (var panelRef in refs.Reverse())
                        {
                            if (!CUISource.UIDTable.Contains(panelRef.PanelId))
                            {
                                msgs.AppendFormat("Panel {0} referenced by Workspace Tab but does not exist in this CUIX (May be from partial cuix).\n", panelRef.PanelId);
                                valid = false;
                            }
                            if (panelRef.Revision != null && panelRef.Revision.UpdateVersion > 0 && panelRef.Revision.UpdateType != UpdateType.Renamed)
                            {
                                // A new reference that is not last, and whose forward neighbour is
                                // not new, breaks that trailing run. With [A, B(new), C], B is
                                // reported; with [A, B(new), C(new)], both pass.
                                if (!metNewReference && panelRef != refs.Last())
                                {
                                    msgs.AppendFormat("New Panel reference {0} must be appended to the end.\n", panelRef.PanelId);
                                    valid = false;
                                }
                                metNewReference = true;
                            }
                            else
                            {
                                metNewReference = false;
                            }
                        }
                    }
                }
            }
            if (CUISource.MenuGroup != null && CUISource.MenuGroup.RibbonRoot != null)
            {
                // Applies the same checks to the ribbon tab sources' own panel references: each
                // must exist, and new references must form a contiguous block at the end of the
                // tab.
                foreach (RibbonTabSource tab in CUISource.MenuGroup.RibbonRoot.RibbonTabSources)
                {
                    var metNewReference = false;
                    var refs = tab.Items.Cast<RibbonPanelSourceReference>();
                    foreach (var panelRef in refs.Reverse())
                    {
                        if (!CUISource.UIDTable.Contains(panelRef.PanelId))
                        {
                            msgs.AppendFormat("Panel {0} referenced by Ribbon Tab but does not exist in this CUIX (May be from partial cuix).\n", panelRef.PanelId);
                            valid = false;
                        }
                        if (panelRef.Revision != null && panelRef.Revision.UpdateVersion > 0 && panelRef.Revision.UpdateType != UpdateType.Renamed)
                        {
                            if (!metNewReference && panelRef != refs.Last())
                            {
                                msgs.AppendFormat("New Ribbon Panel reference {0} must be appended to the end.\n", panelRef.PanelId);
                                valid = false;
                            }
                            metNewReference = true;
                        }
                        else
                        {
                            metNewReference = false;
                        }
                    }
                }
            }
            return valid;
        }
    }
}
