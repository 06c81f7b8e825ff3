/*
 * Merges ribbon customizations from a source CUIX file into a target CUIX file and saves the
 * target. MergeCUIX loads both sections and stops early if RibbonHelper already finds elements in
 * the target for this update version and source. It then indexes every target element by ElementID
 * and walks the source's update elements. Each top-level ribbon source with the requested version
 * is either cloned into the target or merged into the matching target element. Panel merges may
 * restructure the target panel around a wrapper row (CreateOrUpdateWrapperPanel), then hand each
 * child to AddOrUpdateRibbonControl and AddRibbonControl, which recurse through rows, sub-panels
 * and buttons. The instance fields carry shared state for one call, and WrapperRow is reset before
 * each top-level source; IdConstantCopy and UpdateRevision stamp every delivered element with the
 * update version and source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Customization;
using System.Reflection;
using Autodesk.AutoCAD.Internal;

namespace Autodesk.AutoCAD.AcSeamless
{
    class RibbonMerger
    {
        /// <summary>
        /// Classifies the top-level ribbon items this merger handles; Error stands for any other
        /// item type, and callers treat it as nothing to add.
        /// </summary>
        private enum SourceType { Error, PanelSource, TabSource, TabSelector };
        
        /// <summary>
        /// Loaded in MergeCUIX; the framing lookups read neighbour order from this section's ribbon
        /// root collections.
        /// </summary>
        CustomizationSection CUISource;
        /// <summary>
        /// The section that receives all changes; it is written to disk by the Save call at the end
        /// of MergeCUIX.
        /// </summary>
        CustomizationSection CUITarget;
        /// <summary>
        /// Source elements returned by RibbonHelper.GetUpdateElements, cast to RibbonItem;
        /// CreateOrUpdateWrapperPanel searches it for the updated children of a given panel.
        /// </summary>
        List<RibbonItem> UpdateElements;

        /// <summary>
        /// Target row that holds the wrapped panel layout. MergeCUIX sets it to null before each
        /// top-level source, CreateOrUpdateWrapperPanel may choose or build it, and
        /// AddOrUpdateRibbonControl and AddRibbonControl read and extend it while the same source
        /// item is merged.
        /// </summary>
        RibbonRow WrapperRow;
        /// <summary>
        /// Snapshot of the target's elements by ElementID, taken before any change, so later steps
        /// can tell whether an element existed in the user's file before this merge.
        /// </summary>
        Dictionary<string, CustomizationElement> TargetUID_Original;
        
        /// <summary>
        /// Returns SKIPPED when the sections are null or the target already holds this update,
        /// SUCCESS or FAILURE from the save, and ERROR when any exception is thrown along the way.
        /// </summary>
        public CUIXMergeResult MergeCUIX(string srcFile, string dstFile, int updateVersion, string updateSource)
        {
            try
            {
                CUISource = new CustomizationSection(srcFile);
                CUITarget = new CustomizationSection(dstFile);

                if (CUISource == null || CUITarget == null)
                {
                    Logger.Log(Autodesk.AutoCAD.Internal.LogLevel.kInfo,"CUI load Failed.");
                    return CUIXMergeResult.SKIPPED;
                }

                //already been updated...
                if (RibbonHelper.GetUpdateElements(CUITarget, updateVersion, updateSource).Count > 0)
                {
                    Logger.Log(Autodesk.AutoCAD.Internal.LogLevel.kInfo, "Target CUIX already merged.");
                    return CUIXMergeResult.SKIPPED;
                }

                // Built before any merge step runs so it reflects the untouched target;
                // Dictionary.Add throws on a repeated ElementID, and the catch below turns that
                // into ERROR.
                TargetUID_Original = new Dictionary<string, CustomizationElement>();

                foreach (CustomizationElement e in RibbonHelper.RecurseCUIElements(CUITarget, x => true))
                {
                    TargetUID_Original.Add(e.ElementID, e);
                }

                // Cast throws InvalidCastException if any returned element is not a RibbonItem,
                // which also ends in the catch block.
                UpdateElements = RibbonHelper.GetUpdateElements(CUISource).Cast<RibbonItem>().ToList();

                foreach (RibbonItem item in UpdateElements)
                {
                    // Only top-level sources stamped with this update version start a merge; their
                    // children are reached through them, so other update elements are skipped
                    // here.
                    if (item.Revision.UpdateVersion == updateVersion && IsRibbonSourceType(item))
                    {
                        // Clears the wrapper chosen for the previous source so that one panel's
                        // layout row is never reused for another.
                        WrapperRow = null;
                        AddOrUpdateRibbonSource(item, updateVersion, updateSource);
                    }
                }

                // Save runs only after every source item was processed without an exception, so a
                // failed merge never writes the target file.
                if (CUITarget.Save()) { return CUIXMergeResult.SUCCESS; }
                else { return CUIXMergeResult.FAILURE; }
            }
            catch (Exception e)
            {
                // Any exception is logged at info level with its message only, and the target is
                // left unsaved.
                Logger.Log(Autodesk.AutoCAD.Internal.LogLevel.kInfo, e.Message);
                return CUIXMergeResult.ERROR;
            }
        }
        #region Helpers
        /// <summary>
        /// Tests the types in a fixed order and returns the first match; any other item type maps
        /// to Error.
        /// </summary>
        SourceType GetSourceType(RibbonItem a)
        {
            if (a is RibbonPanelSource) { return SourceType.PanelSource; }
            else if (a is RibbonTabSource) { return SourceType.TabSource; }
            else if (a is RibbonTabSelector) { return SourceType.TabSelector; }
            else { return SourceType.Error; }
        }

        /// <summary>
        /// Reads neighbour IDs from the source root collection of the same kind as the item; Error
        /// yields null, which callers treat as append at the end.
        /// </summary>
        string[] GetFramingElementIDs(RibbonItem a, SourceType srcType)
        {
            switch (srcType)
            {
                case SourceType.PanelSource:
                    return GetFramingElementIDs(a, CUISource.MenuGroup.RibbonRoot.RibbonPanelSources);
                case SourceType.TabSource:
                    return GetFramingElementIDs(a, CUISource.MenuGroup.RibbonRoot.RibbonTabSources);
                case SourceType.TabSelector:
                    return GetFramingElementIDs(a, CUISource.MenuGroup.RibbonRoot.RibbonTabSelectors);
                case SourceType.Error:
                default:
                    return null;
            }
        }

        /// <summary>
        /// Called with the target panel's children already backed up and its live collection
        /// cleared. If the update elements for this panel are only rows, command buttons or split
        /// buttons with older children, or nothing new lands in the visible part, the backup is put
        /// back unchanged. Otherwise it picks a row of the old layout as WrapperRow and wraps its
        /// contents in a RibbonRowPanel, or builds a new anchor row in front of the panel break.
        /// </summary>
        void CreateOrUpdateWrapperPanel(RibbonPanelSource panel, List<RibbonItem> subItemBackup, RibbonItemCollection targetSubItems, int updateVersion, string updateSource)
        {
            //Panel was empty.
            if (subItemBackup.Count == 0)
            {
                // An empty panel has nothing to restore; targetSubItems stays empty and WrapperRow
                // stays null.
                return;
            }

            // Set only by the anchor-row path, which rebuilds targetSubItems itself; otherwise the
            // backup is re-added in its old order at the end.
            bool panelReplaced = false;

            //check to see if update item is in the panel...
            IEnumerable<RibbonItem> o = UpdateElements.Where(x => !IsRibbonSourceType(x) && !(x is RibbonPanelSourceReference) && //Any Element in the png, but it is not an RS or RSR   AND
                    (x.ElementID.Equals(panel.ElementID) || panel.ElementID.Equals(RibbonHelper.FindParent<RibbonPanelSource>(x)?.ElementID))); //where the parent of that element is the Panel or the parent of that element is the panel. (needed to catch the last row)

            //Has Row Layout...
            bool possibleWrapper = true;

            // Becomes true when at least one matched update item is outside the slide-out and is
            // not a panel break, meaning new visible content arrives in this panel.
            bool hasNew = false;
            if (o != null)
            {
                // The Where query is lazy, so UpdateElements is scanned while this loop runs; it
                // matches items whose own ID or nearest panel source ID equals this panel's ID,
                // excluding sources and panel references.
                foreach (RibbonItem item in o)
                {
                    // Panel breaks and slide-out content do not count as new visible content.
                    if (!(item is RibbonPanelBreak || IsInSlideOut(item)))
                    {
                        hasNew = true;
                    }

                    // possibleWrapper stays true only while every matched item is a row, split
                    // button or command button; the first other type clears it for good.
                    if (possibleWrapper)
                    {
                        if (item is RibbonRow || item is RibbonSplitButton || item is RibbonCommandButton)
                        {
                            if (item is RibbonSplitButton)
                            {   //If the instance of another large button within the splitbutton is older --- old splitbutton User edited 11.3>11.4 11.5 add -> wrap it.
                                // A split button keeps the flag only if some child has an older
                                // revision than the button. Example: a split button stamped with
                                // the new version whose children carry the same version gives
                                // HasOldElements false and clears the flag.
                                possibleWrapper &= HasOldElements(item);
                            }
                        }
                        else { possibleWrapper = false; } //not a row layout
                    }
                }
            }
                
            // The wrapper path is taken only when the incoming items are not a plain row and
            // button layout.
            if (!possibleWrapper)
            {
                if (hasNew)
                {
                    //This is the list of items that were in this panel before we copied it over
                    IEnumerable<RibbonItem> sItems = subItemBackup.TakeWhile(x => !(x is RibbonPanelBreak));
                    
                    // Only items before the first panel break, the visible part of the old panel,
                    // are candidates for the wrapper row.
                    foreach (RibbonItem item in sItems)
                    {
                        if (item is RibbonRow)
                        {
                            RibbonRow r = item as RibbonRow;
                            // The first row whose flattened contents hold a sub-panel, or a
                            // control whose ButtonStyle name contains "Large", becomes WrapperRow.
                            foreach (RibbonItem ix in RibbonHelper.Flatten(r))
                            {
                                if (ix is AbstractRibbonSubPanel) { WrapperRow = r; break; }
                                
                                // ButtonStyle is read through reflection, so any item type that
                                // exposes the property qualifies; types without it are skipped.
                                PropertyInfo p = ix.GetType().GetProperty("ButtonStyle");
                                if (p != null)
                                {
                                    object v = p.GetValue(ix);
                                    if (v != null)
                                    {
                                        RibbonButtonStyle s = (RibbonButtonStyle)v;
                                        if (s.ToString().Contains("Large"))
                                        {
                                            WrapperRow = r;
                                            break;
                                        }
                                    }
                                }
                            }
                            
                            // Leaves the outer loop once the inner loop has picked a row.
                            if(WrapperRow != null) { break; }
                        }
                    }

                    //If this row is only row...
                    if (WrapperRow == null && sItems.Count() == 1)
                    {
                        // With no qualifying row and a single visible item, that first backup item
                        // is used; the as-cast gives null if it is not a row, which leads to the
                        // anchor-row path.
                        WrapperRow = subItemBackup[0] as RibbonRow;
                    }

                    //Update existing row, and wrap in fold
                    if (WrapperRow != null)
                    {
                        // An empty row is kept as WrapperRow but is not wrapped.
                        if (WrapperRow.Items.Count > 0)
                        {
                            // Wraps the row's contents one level down: Row[a, b] becomes
                            // Row[RowPanel[Row[a, b]]]. This is skipped when the row already holds
                            // a sub-panel, so a row that was wrapped before is not wrapped twice.
                            bool hasWrapper = false;

                            RibbonRowPanel wrapper = new RibbonRowPanel(WrapperRow);
                            RibbonRow newRow = new RibbonRow(wrapper);

                            List<RibbonItem> tempRowItems = new List<RibbonItem>();
                            // The items are copied out first because the row is cleared before
                            // they move into the new inner row.
                            foreach (object rowItem in WrapperRow.Items)
                            {
                                tempRowItems.Add(rowItem as RibbonItem);
                                if (rowItem is AbstractRibbonSubPanel) { hasWrapper = true; }
                            }

                            if (!hasWrapper)
                            {
                                WrapperRow.Items.Clear();
                                foreach (RibbonItem ri in tempRowItems) { newRow.Items.Add(ri); }

                                wrapper.Items.Add(newRow);
                                WrapperRow.Items.Add(wrapper);
                                // Stamps all three elements so later passes see them as delivered
                                // content of this update.
                                UpdateRevision(newRow, updateVersion, updateSource);
                                UpdateRevision(wrapper, updateVersion, updateSource);
                                UpdateRevision(WrapperRow, updateVersion, updateSource);
                            }
                        }
                    }
                    else //hard anchor the row to the top of the target panel flyout.
                    {
                        // Anchor path: every backup item before the break moves into a new
                        // RibbonRowPanel in a new row, that row goes just before the break, and
                        // the rest follows. Example: backup [R1, R2, PB, R3] gives target
                        // [Row[RowPanel[R1, R2]], PB, R3].
                        RibbonRow row = new RibbonRow(panel);
                        RibbonRowPanel wrapper = new RibbonRowPanel(row);

                        row.Items.Add(wrapper);
                        UpdateRevision(wrapper, updateVersion, updateSource);
                        // True for backup items seen before the panel break; once the break is
                        // met, the remaining items are re-added as they were.
                        bool isSlideOutItem = true;

                        List<AbstractRibbonSubPanel> rowPanels = new List<AbstractRibbonSubPanel>();
                        RibbonPanelBreak pb = null;

                        foreach (RibbonItem item in subItemBackup)
                        {
                            if (item is RibbonPanelBreak)
                            {
                                isSlideOutItem = false;
                                // Placing the new row right before the break keeps the break
                                // between the visible part and the slide-out.
                                targetSubItems.Add(row);
                                targetSubItems.Add(item);
                                pb = item as RibbonPanelBreak;
                            }
                            else if (isSlideOutItem)
                            {
                                if (item is RibbonRow)
                                {
                                    RibbonRow rr = item as RibbonRow;
                                    // Sub-panels are detached from each visible row here and later
                                    // appended directly to the new anchor row, beside the wrapper
                                    // panel.
                                    foreach (Object oc in rr.Items)
                                    {
                                        if (oc is AbstractRibbonSubPanel)
                                        {
                                            rowPanels.Add(oc as AbstractRibbonSubPanel);
                                        }
                                    }

                                    foreach (AbstractRibbonSubPanel s in rowPanels)
                                    {
                                        rr.Items.Remove(s);
                                    }

                                    wrapper.Items.Add(item);
                                }
                                else
                                {
                                    wrapper.Items.Add(item);
                                }
                            }
                            else
                            {
                                targetSubItems.Add(item);
                            }
                        }

                        foreach (AbstractRibbonSubPanel s in rowPanels) { row.Items.Add(s); }

                        // With no break in the old panel, the anchor row goes at the end.
                        if (pb == null)
                        {
                            targetSubItems.Add(row);
                        }

                        UpdateRevision(row, updateVersion, updateSource);
                        UpdateRevision(wrapper, updateVersion, updateSource);
                        // Later control merges for this panel place their rows into this anchor
                        // row.
                        WrapperRow = row;

                        panelReplaced = true;
                    }
                }
            }
            

            //If exisiting doesn't have an item, just add the old items back
            if (!panelReplaced)
            {
                // Restores the old children in their original order when no restructuring replaced
                // them.
                foreach (RibbonItem item in subItemBackup)
                {
                    targetSubItems.Add(item);
                }
            }
        }

        /// <summary>
        /// Handles only items whose parent is the ribbon root. A source missing from the target,
        /// matched by ElementID, is cloned and inserted between its source neighbours. An existing
        /// panel source is merged child by child, and an existing tab source or selector is merged
        /// through AddOrUpdateRibbonOtherSources.
        /// </summary>
        void AddOrUpdateRibbonSource(RibbonItem itemToAdd, int updateVersion, string updateSource)
        {
            ElementBase parent = itemToAdd.Parent;

            if (parent != null && parent is RibbonRoot)
            {
                RibbonRoot root = CUITarget.MenuGroup.RibbonRoot;
                CustomizationCollection targetCollection = null;

                SourceType srcType = GetSourceType(itemToAdd);

                switch (srcType)
                {
                    case SourceType.PanelSource:
                        targetCollection = root.RibbonPanelSources;
                        break;
                    case SourceType.TabSource:
                        targetCollection = root.RibbonTabSources;
                        break;
                    case SourceType.TabSelector:
                        targetCollection = root.RibbonTabSelectors;
                        break;
                    default:
                        // Any other item type leaves the target untouched.
                        return;
                }
                
                RibbonItem existingItem = targetCollection.Cast<RibbonItem>().FirstOrDefault(x => itemToAdd.ElementID.Equals(x.ElementID));

                if (existingItem == null)
                {
                    // Add and Insert are looked up on the collection's runtime type; if either is
                    // missing, nothing is added.
                    MethodInfo addMethod = targetCollection.GetType().GetMethod("Add", BindingFlags.Public | BindingFlags.Instance);
                    MethodInfo insertMethod = targetCollection.GetType().GetMethod("Insert", BindingFlags.Public | BindingFlags.Instance);

                    if (addMethod != null && insertMethod != null)
                    {
                        RibbonItem newItem = itemToAdd.Clone();
                        string[] f = GetFramingElementIDs(itemToAdd, srcType);

                        if (f == null)
                        {
                            addMethod.Invoke(targetCollection, new object[] { newItem });
                        }
                        else
                        {
                            // a is the target index of the source's previous neighbour and b that
                            // of its next neighbour. Both found inserts after the previous one. A
                            // missing previous neighbour, as for a first item, inserts at 0, and a
                            // found previous with a missing next appends. Example: source [P1,
                            // New, P2] and target [P1, X, P2] give a=0, b=2, so New lands at index
                            // 1.
                            int a = f[0] == null ? -1 : targetCollection.IndexOf(f[0]);
                            int b = f[1] == null ? -1 : targetCollection.IndexOf(f[1]);

                            if (a >= 0 && b >= 0)
                            {
                                insertMethod.Invoke(targetCollection, new object[] { a + 1, newItem });
                            }
                            else if (a < 0)
                            {
                                insertMethod.Invoke(targetCollection, new object[] { 0, newItem });
                            }
                            else if (b < 0)
                            {
                                addMethod.Invoke(targetCollection, new object[] { newItem });
                            }

                        }

                        // Copies properties, IDs and revision stamps onto the clone, pairing
                        // children by position, and then stamps it with this update.
                        IdConstantCopy(itemToAdd, newItem, true);
                        UpdateRevision(newItem, updateVersion, updateSource);

                        // CipUtils reporting is optional here; any exception from it is ignored so
                        // the merge goes on.
                        try
                        {
                            if (CipUtils.Instance().IsOperational())
                            {
                                CIPLogPanelState(itemToAdd.ElementID, "NewOrDeleted");
                            }
                        }
                        catch (Exception) { }
                    }


                }
                else
                {
                    // Before an existing panel is merged, its workspace references may be
                    // reported.
                    if (srcType == SourceType.PanelSource)
                    {
                        //Is in a workspace, assume it will need showing.
                        try
                        {
                            if(CipUtils.Instance().IsOperational())
                            {
                                IEnumerable<WorkspaceHelper.PanelReferenceInfo> refs = WorkspaceHelper.GetWSReferencesOf(CUITarget, existingItem.ElementID);

                                if (refs.Count() > 0)
                                {
                                    string result = "";
                                    bool log = false;

                                    foreach(WorkspaceHelper.PanelReferenceInfo pri in refs)
                                    {
                                        // Each entry has the form
                                        // WorkspaceName.TabName.PanelId|Visible or |Hidden, and
                                        // entries are joined by commas.
                                        result += String.Format("{0}.{1}.{2}|{3}",pri.WorkspaceName,pri.TabName,pri.PanelReference.PanelId, pri.PanelReference.Show ? "Visible" : "Hidden") + ",";
                                        if (!pri.PanelReference.Show) { log = true; }
                                    }

                                    result = result.TrimEnd(',');

                                    // Reported only when at least one workspace reference to the
                                    // panel is hidden.
                                    if (log) { CIPLogPanelState(itemToAdd.ElementID, result); }
                                }
                            }
                        }
                        catch (Exception) { }

                        AddOrUpdateRibbonPanelSource(itemToAdd, existingItem, updateVersion, updateSource);
                    }
                    else if (srcType == SourceType.TabSource || srcType == SourceType.TabSelector)
                    {
                        // Tab sources and selectors go through a simpler merge with no layout
                        // handling.
                        AddOrUpdateRibbonOtherSources(itemToAdd, existingItem, updateVersion, updateSource);
                    }
                    
                }
            }
            else
            {
                //This should never happen. Pointless to log
            }

        }

        /// <summary>
        /// Merges an incoming panel source into the existing target panel. It backs up the target's
        /// children, compares flattened ID sets, copies source properties onto the target and
        /// empties its child list. Only when the IDs differ does CreateOrUpdateWrapperPanel restore
        /// or restructure the old children. Then each source child is merged or put back.
        /// </summary>
        void AddOrUpdateRibbonPanelSource(RibbonItem itemToAdd, RibbonItem existingItem, int updateVersion, string updateSource)
        {
            // The Items property of the source's type is also applied to the target; both are
            // panel sources here.
            PropertyInfo children = itemToAdd.GetType().GetProperty("Items");

            RibbonItemCollection o = children.GetValue(itemToAdd) as RibbonItemCollection;

            RibbonItemCollection p = children.GetValue(existingItem) as RibbonItemCollection; //Panel

            List<RibbonItem> backup = new List<RibbonItem>();

            foreach (RibbonItem item in p.Cast<RibbonItem>())
            {
                backup.Add(item);
            }

            // Computed before IdConstantCopy, which clears the target's children and would hide
            // the old ID set.
            bool diff = CheckForElementDifferences(existingItem, itemToAdd);

            IdConstantCopy(itemToAdd, existingItem);
            // When diff is false, nothing is restored here, so only the loop below fills the panel
            // again.
            p.Clear();

            if (diff)
            {
                CreateOrUpdateWrapperPanel(existingItem as RibbonPanelSource, backup, p, updateVersion, updateSource);
            }



            //Workaround for the list of children not being correct; the element IDs are correct though.
            //These children additions should be inserts, instead of adds.

            IEnumerable<string> backupCIDs = backup.Select(x => x.ElementID);

            // Taken after the restore, so it lists only what is under the target panel now.
            List<string> originalChildren = RibbonHelper.Flatten(existingItem).Select(x => x.ElementID).ToList();

            // Source children repeating an ElementID already seen are logged and skipped, so each
            // ID is merged at most once.
            List<string> processed = new List<string>();

            foreach (RibbonItem item in o.Cast<RibbonItem>())
            {
                if(!processed.Contains(item.ElementID))
                {
                    // Children stamped with this update are merged one by one, and their target
                    // parent is found by ElementID.
                    if (item.Revision.UpdateVersion == updateVersion)
                    {
                        AddOrUpdateRibbonControl(item, updateVersion, updateSource, null);
                    }
                    else if (backupCIDs.Contains(item.ElementID) && !originalChildren.Contains(item.ElementID))
                    {
                        p.Add(item);
                    }
                }
                else
                {
                    Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - Skipping duplicate element {0}.", item.ElementID));
                }

                processed.Add(item.ElementID);
            }
            // The panel is stamped last, after all its children were processed.
            UpdateRevision(existingItem, updateVersion, updateSource);
        }

        /// <summary>
        /// Merges one source control into the target. The target container is parentOverride, or
        /// else the target element with the source parent's ElementID. A control missing from the
        /// target is added through AddRibbonControl. An existing one gets the source properties but
        /// keeps its current children, and then its updated source children are merged recursively.
        /// When no target container exists, AddRibbonParent first rebuilds the missing ancestors.
        /// </summary>
        void AddOrUpdateRibbonControl(RibbonItem itemToAdd, int updateVersion, string updateSource, RibbonItem parentOverride)
        {
            ElementBase parent = itemToAdd.Parent;

            if (itemToAdd != null && parent != null)
            {
                // The Items property comes from the source parent's type and is also read from the
                // target container; PropertyInfo.GetValue throws if that container's type does not
                // declare it.
                PropertyInfo children = parent.GetType().GetProperty("Items");

                //Incoming
                RibbonItemCollection o = children.GetValue(parent) as RibbonItemCollection;

                //Existing target collection
                CustomizationElement targetCollection = parentOverride == null ? RibbonHelper.FindElement(CUITarget,(parent as CustomizationElement).ElementID) : parentOverride;

                if (targetCollection != null)
                {
                    bool wrapInFold = false;

                    if (targetCollection is RibbonPanelSource)
                    {
                        // Only controls directly under a panel source and outside the slide-out
                        // are candidates for the wrapper row.
                        wrapInFold = !IsInSlideOut(itemToAdd);
                    }

                    //Existing item itself -- If it's a row, and it's in a panel we think should be wrapped, but it's not in the panel, it was created by the user, likely process panel/row/row and things went wrong-- based on old logic
                    ///Added new expectation that the row is not inside a slideout per the conversion as these items need to go in the row, not the wrapper.

                    RibbonItem existingItem = RibbonHelper.FindElement(CUITarget, itemToAdd.ElementID) as RibbonItem;
                    // An existing target row is redirected to WrapperRow in two cases: it no
                    // longer sits directly in a panel source, or WrapperRow does and is a
                    // different row. The redirect makes WrapperRow the updated element and passes
                    // it on as the override for its children.
                    if (existingItem != null && existingItem is RibbonRow && parentOverride == null && wrapInFold)
                    {
                        if (itemToAdd.Parent is RibbonPanelSource && WrapperRow != null && !(existingItem.Parent is RibbonPanelSource))
                        {
                            
                            existingItem = WrapperRow;
                            targetCollection = existingItem.Parent as CustomizationElement;
                            parentOverride = existingItem;
                        }
                        else if (itemToAdd.Parent is RibbonPanelSource && WrapperRow != null && WrapperRow.Parent is RibbonPanelSource && existingItem != WrapperRow)
                        {
                            existingItem = WrapperRow;
                            targetCollection = existingItem.Parent as CustomizationElement;
                            parentOverride = existingItem;
                        }
                    }
                    else { parentOverride = null; }//Moved to Wrapper?


                    //The target collection of the incoming item.
                    RibbonItemCollection p = children.GetValue(targetCollection) as RibbonItemCollection;

                    // Only ribbon items with a child collection can take controls; otherwise
                    // nothing happens.
                    if (p != null && targetCollection is RibbonItem)
                    {
                        if (existingItem == null)
                        {
                            // o, the source siblings, lets AddRibbonControl position the new
                            // control between its source neighbours.
                            AddRibbonControl(o, p, itemToAdd, updateVersion, updateSource);
                        }
                        else
                        {
                            // Compared before IdConstantCopy changes the target, so diff reflects
                            // the state before this update.
                            bool diff = Compare(existingItem, itemToAdd);
                            
                            PropertyInfo isp = existingItem.GetType().GetProperty("Items");

                            if (isp != null)
                            {
                                RibbonItemCollection origChildren = isp.GetValue(existingItem) as RibbonItemCollection;

                                // IdConstantCopy clears the target's Items, so the current
                                // children are saved and put back after the copy, keeping user
                                // content under the element.
                                List<RibbonItem> origReserve = new List<RibbonItem>();
                                foreach (RibbonItem tt in origChildren.Cast<RibbonItem>())
                                {
                                    origReserve.Add(tt);
                                }

                                IdConstantCopy(itemToAdd, existingItem);
                                origChildren.Clear();
                                foreach (RibbonItem x in origReserve) { origChildren.Add(x); }

                                RibbonItemCollection o3 = isp.GetValue(itemToAdd) as RibbonItemCollection;
                                // Iterates over a copy so that changes the recursive calls make to
                                // this collection do not disturb the loop.
                                foreach (RibbonItem item in o3.Cast<RibbonItem>().ToList())
                                {
                                    if (item.Revision.UpdateVersion == updateVersion)
                                    {
                                        AddOrUpdateRibbonControl(item, updateVersion, updateSource, parentOverride);
                                    }
                                }
                            }
                            else
                            {
                                IdConstantCopy(itemToAdd, existingItem);
                            }

                            if (diff)
                            {
                                // The stamp is applied only when some compared property differed.
                                UpdateRevision(existingItem, updateVersion, updateSource);
                            }

                            Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - Element {0} updated.", itemToAdd.ElementID));
                        }
                    }
                }
                else
                {
                    // The rebuilt chain ends in the clone made last, which then receives the
                    // control.
                    RibbonItem newParent = AddRibbonParent(o, itemToAdd);
                    if (newParent != null)
                    {
                        RibbonItemCollection p = newParent.GetType().GetProperty("Items").GetValue(newParent) as RibbonItemCollection;
                        AddRibbonControl(o, p, itemToAdd, updateVersion, updateSource);
                    }
                }
            }
        }

        /// <summary>
        /// Places one incoming control into targetSubItems according to its type: separators, panel
        /// breaks, split buttons, command buttons, sub-panels and rows each have their own rules.
        /// Anything else is appended only inside a slide-out row or a row within a sub-panel. Rows
        /// and sub-panels recurse through their children, and sourceSubItems gives source order and
        /// may be null, which turns off separator insertion and wrapper handling.
        /// </summary>
        void AddRibbonControl(RibbonItemCollection sourceSubItems, RibbonItemCollection targetSubItems, RibbonItem itemToAdd, int updateVersion, string updateSource)
        {
            if (itemToAdd == null || itemToAdd.Parent == null)
            {
                return;
            }

            // The last separator already stamped by an update; original separators with
            // UpdateVersion 0 do not count.
            RibbonItem separator = targetSubItems.Cast<RibbonItem>().LastOrDefault(x => x is RibbonSeparator && x.Revision != null && x.Revision.UpdateVersion > 0);

            //one edge condition missed - new added control that is separated from another new added control by a separator in the same container, or the v0 original separator gets added, double separator

            //Item to add is in a slideout
            bool isSlideOutItem = IsInSlideOut(itemToAdd);

            if (itemToAdd is RibbonSeparator)
            {
                   

                // At most one update-stamped separator is added per target list; later incoming
                // separators are skipped.
                if (separator == null)
                {
                    targetSubItems.Add(itemToAdd);
                    UpdateRevision(itemToAdd, updateVersion, updateSource);
                    Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - RibbonSeparator {0} added.", itemToAdd.ElementID));
                }
                else
                {
                    Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - RibbonSeparator {0} skipped.", itemToAdd.ElementID));
                }

                return;
            }
            else if (itemToAdd is RibbonPanelBreak)
            {

                // Panel breaks are always appended, without a revision stamp.
                targetSubItems.Add(itemToAdd);
                Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - RibbonPanelBreak {0} added.", itemToAdd.ElementID));

                return;
            }
            else if (itemToAdd is RibbonSplitButton)
            {
                // For a split button that existed before the merge, the incoming button takes over
                // the original's user-edited strings; its child buttons get the same treatment but
                // stay inside the split button.
                if (TargetUID_Original.Keys.Contains(itemToAdd.ElementID))
                {
                    targetSubItems.Add(PreserveUserChanges(TargetUID_Original[itemToAdd.ElementID] as RibbonItem, itemToAdd));
                    foreach (RibbonItem item in (itemToAdd as RibbonSplitButton).Items) { if (TargetUID_Original.Keys.Contains(item.ElementID)) { PreserveUserChanges(TargetUID_Original[item.ElementID] as RibbonItem, item); } }
                }
                else if (!HasOldElements(itemToAdd))
                {
                    targetSubItems.Add(itemToAdd);
                    return;
                }
                else
                {
                    // A split button with older children that was not in the target is taken to be
                    // one the user deleted, so it is not restored.
                    Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - RibbonSplitButton {0} skipped, assumed to be adding back user deleted button.", itemToAdd.ElementID));
                    return;
                }
            }
            else if (itemToAdd is RibbonCommandButton)
            {
                // Buttons inside a split button get one stamped separator ahead of them. The first
                // call adds it, and later calls find it through the scan at the top.
                if (itemToAdd.Parent is RibbonSplitButton)
                {
                    if (separator == null)
                    {
                        RibbonSeparator s = new RibbonSeparator();
                        targetSubItems.Add(s);
                        UpdateRevision(s, updateVersion, updateSource);
                    }

                    targetSubItems.Add(itemToAdd);

                    Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - RibbonCommandButton {0} added in RibbonSplitButton.", itemToAdd.ElementID));

                    return;
                }
                else if ((itemToAdd.Parent as RibbonItem).Revision.UpdateVersion == itemToAdd.Revision.UpdateVersion)
                {
                    if (itemToAdd.Parent is RibbonRow || itemToAdd.Parent is RibbonFoldPanel)
                    {
                        AddOrInsertElement(itemToAdd, sourceSubItems, targetSubItems);

                        Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - RibbonCommandButton {0} added.", itemToAdd.ElementID));

                        return;
                    }
                }

                // A command button matching no rule above is logged and left out.
                Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - RibbonCommandButton {0} skipped. Not added correctly.", itemToAdd.ElementID));

                return;
            }
            else if (itemToAdd is AbstractRibbonSubPanel)
            {
                AbstractRibbonSubPanel asp = itemToAdd as AbstractRibbonSubPanel;

                //Follow the source separator here: a slide out may go before a new row, so when the target collection already holds items,
                //insert a separator into the source list ahead of this item and add it to the target collection, keeping the source order.
                if (separator == null && isSlideOutItem == false && targetSubItems.Count > 0 && sourceSubItems != null) 
                {
                    RibbonSeparator q = new RibbonSeparator();
                    sourceSubItems.Insert(sourceSubItems.IndexOf(itemToAdd), q);
                    AddRibbonControl(sourceSubItems, targetSubItems, q, updateVersion, updateSource);
                    UpdateRevision(q, updateVersion, updateSource);
                }
                
                // Children carrying the sub-panel's update version are merged recursively into c;
                // others are copied unchanged, and source order is kept.
                RibbonItemCollection c = new RibbonItemCollection();

                foreach (RibbonItem item in asp.Items.Cast<RibbonItem>())
                {
                    if (item.Revision != null && item.Revision.UpdateVersion == itemToAdd.Revision.UpdateVersion)
                    {
                        AddRibbonControl(asp.Items, c, item, updateVersion, updateSource);
                    }
                    else
                    {
                        c.Add(item);
                    }
                }

                // The sub-panel's children are replaced by c and the sub-panel is appended, unless
                // both the target list and c are empty.
                if (targetSubItems.Count + c.Count > 0)
                {
                    asp.Items.Clear();
                    foreach (RibbonItem item in c.Cast<RibbonItem>())
                    {
                        asp.Items.Add(item);
                    }
                    
                    targetSubItems.Add(itemToAdd);

                    Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - RibbonRowPanel or RibbonFoldPanel {0} added.", itemToAdd.ElementID));
                }
                else if (TargetUID_Original.Keys.Contains(itemToAdd.ElementID))
                {
                    // Even with nothing to add, a sub-panel that existed before the merge is kept,
                    // now empty.
                    asp.Items.Clear();
                    targetSubItems.Add(asp);
                }
                else
                {
                    Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - RibbonRowPanel or RibbonFoldPanel {0} skipped. No qualified children to add.", itemToAdd.ElementID));
                }

                // Stamped with its own update version rather than the updateVersion argument.
                UpdateRevision(itemToAdd, itemToAdd.Revision.UpdateVersion, updateSource);

                return;
            }
            else if (itemToAdd is RibbonRow)
            {
                // wrapperAdded means the incoming row mirrors the panel's wrapper layout;
                // errorCorrected means it was rebuilt inside WrapperRow and the generic merge
                // below is skipped.
                bool wrapperAdded = false;
                bool errorCorrected = false;

                RibbonRow row = itemToAdd as RibbonRow;
                
                if (!isSlideOutItem)
                {
                    //Special case, row is the layout of the panel, and it is empty. Likely with some user content that we will want to steal from the old item
                    //Additionally, if there is a RPN Parent, let's grab that
                    if (row.Items.Count > 0 && (row.Items[0] is AbstractRibbonSubPanel))
                    {
                        AbstractRibbonSubPanel p1 = row.Items[0] as AbstractRibbonSubPanel;

                        var q = RibbonHelper.Flatten(p1).Where(x => !(x is RibbonRow) && !(x is AbstractRibbonSubPanel) && x.Revision != null && x.Revision.UpdateVersion > 0);

                        if (q == null || q.Count() == 0)
                        {
                            wrapperAdded = true;

                            if (WrapperRow != null)
                            {
                                WrapperRow.ElementID = row.ElementID;
                                UpdateRevision(WrapperRow, row.Revision.UpdateVersion, updateSource);

                                if(WrapperRow.Items.Count > 0)
                                {
                                    WrapperRow.Items[0].ElementID = p1.ElementID;
                                } else {
                                     Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - Wrapper Panel not found in {0}", WrapperRow.ElementID));
                                }
                            }
                        }
                        
                    }
                    else if (sourceSubItems != null && row.Parent is RibbonPanelSource)
                    {
                        /*In landscape/vertical mode, it is possible for a panel to be laned on top of itself. When this happens, rows must be wrapped with the row placeholder (Wrapper Panel) in the 
                         * parent panel. When delivered to target, we have to try and do this automatically. Many assumptions are made, so the target ribbon must have had its x scale adjusted
                         * prior to merge. (Like by the user via studio ribbon editor)
                        */
                        if (WrapperRow != null)
                        {
                            RibbonRowPanel targetWrapper = new RibbonRowPanel(WrapperRow);

                            if (HasOldElements(row))
                            {
                                // A null source list keeps this recursive call out of the wrapper
                                // branches, so the row is merged child by child and not wrapped
                                // again.
                                AddRibbonControl(null, targetWrapper.Items, row, updateVersion, updateSource);
                            }
                            else
                            {
                                targetWrapper.Items.Add(row);
                            }


                            List<AbstractRibbonSubPanel> rowPanels = new List<AbstractRibbonSubPanel>();
                            List<RibbonRow> wrapperRows = new List<RibbonRow>();

                            foreach (Object oo in targetWrapper.Items)
                            {
                                if (oo is RibbonRow)
                                {
                                    RibbonRow wo = oo as RibbonRow;
                                    foreach (Object oc in wo.Items)
                                    {
                                        if (oc is AbstractRibbonSubPanel)
                                        {
                                            rowPanels.Add(oc as AbstractRibbonSubPanel);
                                        }
                                    }

                                    foreach (AbstractRibbonSubPanel s in rowPanels) { wo.Items.Remove(s); }

                                    // Rows left empty after their sub-panels were lifted out are
                                    // removed from the wrapper.
                                    if(wo.Items.Count == 0) {
                                        wrapperRows.Add(wo);
                                    }
                                }
                            }

                            foreach (RibbonRow r in wrapperRows)
                            {
                                targetWrapper.Items.Remove(r);
                            }

                            UpdateRevision(targetWrapper, updateVersion, updateSource);

                            // A stamped separator goes ahead of the new wrapper panel, so the
                            // sub-panel branch below finds it and adds no second one.
                            RibbonSeparator sep = new RibbonSeparator();
                            WrapperRow.Items.Add(sep);
                            UpdateRevision(sep, updateVersion, updateSource);

                            AddRibbonControl(null, WrapperRow.Items, targetWrapper, updateVersion, updateSource);

                            foreach (AbstractRibbonSubPanel s in rowPanels) { AddRibbonControl(null, WrapperRow.Items, s, updateVersion, updateSource); }

                            ///Final check...
                            ///Check for extra items that may have gotten added
                            List<RibbonItem> row2flat = RibbonHelper.Flatten(WrapperRow);
                            row2flat.RemoveAll(x => x is RibbonRow || x is AbstractRibbonSubPanel);

                            //Special pass to remove extra separators
                            List<RibbonSeparator> rsToDel = new List<RibbonSeparator>();
                            // In every run of consecutive separators, all but the first are
                            // marked, and a separator in first place is marked too. Example:
                            // leaves [Sep, A, Sep, Sep, B] mark the first and fourth, leaving [A,
                            // Sep, B].
                            for (int j = 0; j < row2flat.Count - 1; j++)
                            {
                                if (row2flat[j] is RibbonSeparator && !(rsToDel.Contains(row2flat[j] as RibbonSeparator)))
                                {
                                    for (int k = j + 1; k < row2flat.Count; k++)
                                    {
                                        if (!(row2flat[k] is RibbonSeparator))
                                        {
                                            break;
                                        }

                                        rsToDel.Add(row2flat[k] as RibbonSeparator);
                                    }
                                }
                            }

                            if (row2flat[0] is RibbonSeparator) { rsToDel.Add(row2flat[0] as RibbonSeparator); }

                            foreach (RibbonSeparator rs in rsToDel)
                            {
                                RibbonHelper.RemoveSelfFromParent(rs);
                                Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - Error correcting - Remove extra Separator {0}", rs.ElementID));
                            }

                            //New pass, find any buttons that we put into the target incorrectly:
                            row2flat = RibbonHelper.Flatten(WrapperRow);
                            // Walked in reverse of the flattened order; each item that
                            // RibbonHelper.RemoveEmptyContainer reports as removed is logged.
                            row2flat.Reverse();

                            foreach (RibbonItem r in row2flat)
                            {
                                if (RibbonHelper.RemoveEmptyContainer(r))
                                {
                                    Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - Error correcting - Remove empty container {0}", r.ElementID));
                                }
                            }

                            Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - Error correcting for row {0}", row.ElementID));

                            // Keeps the generic child merge below from placing this row a second
                            // time.
                            errorCorrected = true;
                        }
                        else
                        {
                            Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - Unable to error correct for row {0}", row.ElementID));
                        }
                    }
                    else if (sourceSubItems != null)
                    {
                        Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - Basic merge for row {0}", row.ElementID));
                    }
                }



                if (!errorCorrected)
                {
                    // The first child was matched to the existing wrapper above, so only the
                    // remaining children carrying the row's version are appended straight to
                    // WrapperRow.
                    if (wrapperAdded && WrapperRow != null)
                    {
                        //Copy Additional rows from extra rows the user added into the source. This is only till the end of the row though (Stops at the pb, but also new rows will just be wiped)
                        foreach (RibbonItem current in row.Items.Cast<RibbonItem>().Skip(1))
                        {
                            if (current.Revision != null && current.Revision.UpdateVersion == itemToAdd.Revision.UpdateVersion)
                            {
                                WrapperRow.Items.Add(current);    
                            }   
                        }
                    }
                    else
                    {
                        // Generic path: children with the row's version are merged recursively
                        // into cl, with row.Items as the source list for ordering; other children
                        // are copied as they are.
                        RibbonItemCollection cl = new RibbonItemCollection();

                        //rows gotta go into another sub item though, but yeah sub in the wrapper 
                        foreach (RibbonItem item in (wrapperAdded && WrapperRow != null ? row.Items.Cast<RibbonItem>().Skip(1) : row.Items.Cast<RibbonItem>()).ToList())
                        {
                            if (item.Revision != null && item.Revision.UpdateVersion == itemToAdd.Revision.UpdateVersion)
                            {
                                AddRibbonControl(row.Items, cl, item, updateVersion, updateSource);
                            }
                            else
                            {
                                cl.Add(item);
                            }
                        }

                        if (targetSubItems.Count + cl.Count > 0)
                        {
                            row.Items.Clear();

                            // The row keeps only children carrying its own version, or version 0
                            // children that existed in the target before the merge; any other
                            // child is dropped.
                            foreach (RibbonItem item in cl.Cast<RibbonItem>())
                            {
                                if ((item.Revision != null && item.Revision.UpdateVersion == itemToAdd.Revision.UpdateVersion)
                                    || (item.Revision != null && ((item.Revision.UpdateVersion == 0
                                        && TargetUID_Original.Keys.Contains(item.ElementID)))))
                                {
                                    row.Items.Add(item);
                                }
                            }

                            // A visible row goes in front of the first panel break in the target
                            // list; slide-out rows, or a list with no break, append at the end.
                            RibbonPanelBreak pb = RibbonHelper.FindElement<RibbonPanelBreak>(targetSubItems).FirstOrDefault();
                            if (pb != null && !IsInSlideOut(itemToAdd)) { targetSubItems.Insert(targetSubItems.IndexOf(pb), itemToAdd); }
                            else { targetSubItems.Add(itemToAdd); }

                            Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - RibbonRow {0} added.", itemToAdd.ElementID));
                            
                        }
                        else if (TargetUID_Original.Keys.Contains(itemToAdd.ElementID))
                        {
                            // A row that existed before the merge is kept empty when nothing
                            // qualifies.
                            row.Items.Clear();
                            targetSubItems.Add(row);
                        }
                        else
                        {
                            Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - RibbonRow {0} skipped. No qualified children to add.", itemToAdd.ElementID));
                        }
                    }
                }
                

                UpdateRevision(itemToAdd, itemToAdd.Revision.UpdateVersion, updateSource);

                return;
            }
            else if (isSlideOutItem && itemToAdd.Parent is RibbonRow || (itemToAdd.Parent is RibbonRow && itemToAdd.Parent.Parent != null && itemToAdd.Parent.Parent is AbstractRibbonSubPanel))
            {
                targetSubItems.Add(itemToAdd);
                return;
            }
            else
            {
                // Controls outside those layouts are logged and not added.
                Logger.Log(LogLevel.kInfo,
                   string.Format("CUI Merge - {0} must be delivered as part of a RibbonRowPanel or RibbonFoldPanel.",
                   itemToAdd.ElementID));
            }
        }

        /// <summary>
        /// Finds or builds the target container for a control whose source parent is missing from
        /// the target. First, if the source siblings found in the target all share one parent, that
        /// parent is returned. Otherwise source ancestors are collected upward until one exists in
        /// the target, and the chain is recreated there as clones with empty child lists.
        /// </summary>
        RibbonItem AddRibbonParent(RibbonItemsCollectionBase<RibbonItem> sourceSubItems, RibbonItem itemToAdd)
        {
            //Step one, see if any sibling items are in the target already...
            RibbonItem parent = null;

            foreach (RibbonItem source in sourceSubItems)
            {
                CustomizationElement ce = RibbonHelper.FindElement(CUITarget, source.ElementID);

                if (ce != null)
                {
                    // Siblings found under different target parents make the parent unknown, and
                    // the ancestor rebuild below runs instead.
                    if (parent != null && parent != ce.Parent)
                    {
                        parent = null;
                        Logger.Log(LogLevel.kWarning, "Sibling controls not in the same place, unable to determine parent.");
                        break;
                    }

                    parent = ce.Parent as RibbonItem;
                }
            }

            if (parent == null)
            {
                List<RibbonItem> parents = new List<RibbonItem>();

                RibbonItem itemInCU = null;
                RibbonItem oldItem = itemToAdd.Parent as RibbonItem;

                // Adds each ancestor before testing it, so the matched one is also in the list;
                // the loop stops at the first ancestor found in the target or when no RibbonItem
                // ancestor is left.
                do
                {
                    parents.Add(oldItem);
                    itemInCU = RibbonHelper.FindElement(CUITarget, oldItem.ElementID) as RibbonItem;
                    oldItem = oldItem.Parent as RibbonItem;
                }
                while (itemInCU == null && oldItem != null);

                if (itemInCU != null)
                {
                    // Reversed to outermost first; each clone is added under the previous element,
                    // starting from the matched target element, and the clone made last is
                    // returned.
                    parents.Reverse();

                    //EachThingYouThought of as an item, is actually the parent item (one deep)...
                    foreach (RibbonItem parentItem in parents)
                    {
                        RibbonItem newItem = parentItem.Clone();
                        PropertyInfo itemsProperty = newItem.GetType().GetProperty("Items");

                        (itemsProperty.GetValue(newItem) as RibbonItemCollection).Clear();

                        PropertyInfo itemsProperty2 = itemInCU.GetType().GetProperty("Items");

                        (itemsProperty2.GetValue(itemInCU) as RibbonItemCollection).Add(newItem);

                        itemInCU = newItem;
                    }

                    return itemInCU;
                }
                else
                {
                    // With no ancestor in the target, the caller adds nothing.
                    Logger.Log(LogLevel.kWarning, "Unable to locate common ancestor.");
                    return null;
                }
            }
            else
            {
                return parent;
            }
        }

        /// <summary>
        /// Merges tab sources and tab selectors. An element without Items gets the source
        /// properties and a stamp, but only if it belongs to the target section. A container adds
        /// clones of its new children, matched by ElementID, and recurses into children that
        /// already exist; the container is stamped at the end.
        /// </summary>
        void AddOrUpdateRibbonOtherSources(RibbonItem itemToAdd, RibbonItem existingItem, int updateVersion, string updateSource)
        {
            PropertyInfo children = itemToAdd.GetType().GetProperty("Items");
            if (children == null)
            {
                if (existingItem.CustomizationSection == CUITarget)
                {
                    IdConstantCopy(itemToAdd, existingItem);
                    UpdateRevision(existingItem, updateVersion, updateSource);
                    Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - RibbonItem {0} updated",existingItem.ElementID));
                }
            }
            else
            {
                CustomizationCollection p = children.GetValue(itemToAdd) as CustomizationCollection;

                CustomizationCollection columnCollection = children.GetValue(existingItem) as CustomizationCollection;
                // Add is looked up by name on the runtime collection type; if it is not found, the
                // clone is still stamped but not added.
                MethodInfo columnCollectionAdd = columnCollection.GetType().GetMethod("Add");
                // Only children stamped with this update version are merged; other source children
                // leave the target as it is.
                foreach (RibbonItem column in p.Cast<RibbonItem>().Where(x => x.Revision != null && x.Revision.UpdateVersion == updateVersion))
                {
                    RibbonItem fnd = columnCollection.Cast<RibbonItem>().FirstOrDefault(x => x.ElementID.Equals(column.ElementID));

                    if (fnd == null)
                    {
                        RibbonItem newItem = column.Clone();

                        if (columnCollectionAdd != null)
                        {
                            columnCollectionAdd.Invoke(columnCollection, new object[] { newItem });
                        }

                        IdConstantCopy(column, newItem);
                        UpdateRevision(newItem, updateVersion, updateSource);
                        Logger.Log(LogLevel.kInfo,string.Format("CUI Merge - RibbonItem {0} added", newItem.ElementID));
                    }
                    else
                    {
                        AddOrUpdateRibbonOtherSources(column, fnd, updateVersion, updateSource);
                        IdConstantCopy(column, fnd);

                        Logger.Log(LogLevel.kInfo, string.Format("CUI Merge - RibbonItem {0} updated", existingItem.ElementID));
                    }
                }

                UpdateRevision(existingItem, updateVersion, updateSource);
            }
        }
        #endregion
        internal static bool IsRibbonSourceType(CustomizationElement elem)
        {
            return (elem is RibbonPanelSource || elem is RibbonTabSource || elem is RibbonTabSelector);
        }
        #region Compare Functions
        /// <summary>
        /// Copies src onto tgt and gives tgt src's ElementID and revision stamp. Target string
        /// values are put back when tgt had user edits. It clears tgt's children, snapshots its
        /// non-null string properties, calls CopyFrom, then carries XlateString UIDs across. With
        /// recurseSubItems set, children are paired by position and copied the same way.
        /// </summary>
        static void IdConstantCopy(RibbonItem src, RibbonItem tgt, bool recurseSubItems = false)
        {
            //Clear children
            PropertyInfo items = tgt.GetType().GetProperty("Items");
            if (items != null)
            {
                (items.GetValue(tgt) as RibbonItemCollection)?.Clear();
            }

            //Fix Strings -- CopyFrom will null out empty string
            System.Reflection.PropertyInfo[] properties = tgt.GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            // The snapshot holds the target's non-null string values, public or not, from before
            // CopyFrom.
            Dictionary<PropertyInfo, string> e = new Dictionary<PropertyInfo, string>();
            foreach (PropertyInfo info in properties.Where(x => x.PropertyType == typeof(string)))
            {
                string n = info.GetValue(tgt) as string;
                if (n != null)
                {
                    e.Add(info, n);
                }
            }

            //Update the rev for the new UID...
            if (tgt.Revision == null && src.Revision != null)
            {
                // A target without a revision gets one from src, including its major and minor
                // version.
                UpdateRevision(tgt, src.Revision.UpdateVersion, src.Revision.UpdateSource);
                tgt.Revision.SerializedMajorVersion = src.Revision.MajorVersion;
                tgt.Revision.SerializedMinorVersion = src.Revision.MinorVersion;
            }

            // Read before CopyFrom and before the later UpdateRevision call, which resets
            // UserVersion to 0.
            bool userContent = tgt.Revision != null ? tgt.Revision.UserVersion > 0 : false;

            tgt.CopyFrom(src);

            //Copy Over XlateStrings (name, help, etc)
            foreach (PropertyInfo info in properties.Where(x => x.PropertyType == typeof(XlateString)))
            {
                XlateString n = info.GetValue(src) as XlateString;
                if (n != null)
                {
                    XlateString q = info.GetValue(tgt) as XlateString;

                    // Only the UID is carried over to the target's existing XlateString; a null
                    // source UID or a null source value leaves it as it is.
                    if (n.UID != null)
                    {
                        q.UID = n.UID;
                    }
                }
            }

            if (userContent)
            {
                //Restore string values if user content
                foreach (PropertyInfo info in properties.Where(x => x.PropertyType == typeof(string)))
                {
                    if (e.ContainsKey(info))
                    {
                        // Read-only string properties are not restored.
                        if (info.SetMethod != null)
                        {
                            info.SetValue(tgt, e[info]);
                        }
                    }
                }
            }

            tgt.ElementID = src.ElementID;
            // Stamps tgt only when src carries an update version; the stamp also clears the
            // user-version mark.
            if (src.Revision != null && src.Revision.UpdateVersion > 0)
            {
                  UpdateRevision(tgt, src.Revision.UpdateVersion, src.Revision.UpdateSource);
            }

            //This is a special case, when UI changes don't change the Element ID... see Gallery / SplitButton Handling.
            if (recurseSubItems && items != null)
            {
                RibbonItemCollection a = items.GetValue(src) as RibbonItemCollection;
                RibbonItemCollection b = items.GetValue(tgt) as RibbonItemCollection;

                if (a != null && b != null)
                {
                    // Pairs a[i] with b[i], so the target needs at least as many children as the
                    // source.
                    for (int i = 0; i < a.Count; i++)
                    {
                        IdConstantCopy(a[i], b[i], recurseSubItems);
                    }
                }
            }
        }

        /// <summary>
        /// Makes sure a revision exists, then marks the item as delivered by this update: user
        /// version 0, with the given update version and source.
        /// </summary>
        static void UpdateRevision(RibbonItem item, int updateVersion, string updateSource)
        {
            item.SetRevision();
            item.Revision.SerializedUserVersion = 0;
            item.Revision.SerializedUpdateVersion = updateVersion;
            item.Revision.SerializedUpdateSource = updateSource;
        }

        /// <summary>
        /// When the original target item carries a user version above 0, its child list is cleared
        /// and its writable string and XlateString properties, public or not, are copied onto the
        /// incoming item, which is then marked with user version 1. The incoming item is returned
        /// either way.
        /// </summary>
        static RibbonItem PreserveUserChanges(RibbonItem origItem, RibbonItem itemToAdd)
        {
            //Restore string values if user content
            if (origItem.Revision.UserVersion > 0)
            {
                PropertyInfo items = origItem.GetType().GetProperty("Items");
                if (items != null)
                {
                    (items.GetValue(origItem) as RibbonItemCollection)?.Clear();
                }

                System.Reflection.PropertyInfo[] properties = origItem.GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                foreach (PropertyInfo info in properties.Where(x => x.PropertyType == typeof(string)))
                {
                    if (info.CanWrite) { info.SetValue(itemToAdd, info.GetValue(origItem)); }
                }

                //Copy Over XlateStrings (name, help, etc)
                foreach (PropertyInfo info in properties.Where(x => x.PropertyType == typeof(XlateString)))
                {
                    XlateString n = info.GetValue(origItem) as XlateString;
                    if (n != null && info.CanWrite) { info.SetValue(itemToAdd, n); }
                }

                itemToAdd.Revision.SerializedUserVersion = 1;
            }

            return itemToAdd;
        }

        /// <summary>
        /// Returns true as soon as a public instance property differs, ignoring Parent and
        /// CustomizationSection. The same reference, a null argument or differing types return
        /// false. Collections are compared by count and then item by item with this method; other
        /// values use Equals, so types without an Equals override compare by reference.
        /// </summary>
        static bool Compare(RibbonItem a, RibbonItem b)
        {
            if (a != b && a != null && b != null && a.GetType() == b.GetType())
            {
                PropertyInfo[] properties = a.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

                foreach (PropertyInfo property in properties)
                {
                    if (!property.Name.Equals("Parent") && !property.Name.Equals("CustomizationSection"))
                    {
                        object aVal = property.GetValue(a);
                        object bVal = property.GetValue(b);

                        if (aVal != null || bVal != null)
                        {
                            if (aVal == null || bVal == null)
                            {
                                return true;
                            }

                            if (aVal is CustomizationCollection)
                            {
                                CustomizationCollection ca = aVal as CustomizationCollection;
                                CustomizationCollection cb = bVal as CustomizationCollection;

                                if (ca.Count != cb.Count) { return true; }

                                for (int i = 0; i < ca.Count; i++)
                                {
                                    if (Compare(ca[i] as RibbonItem, cb[i] as RibbonItem))
                                    {
                                        return true;
                                    }
                                }
                            }
                            else if (!aVal.Equals(bVal)) { return true; }
                        }
                    }
                }


            }

            return false;
        }

        /// <summary>
        /// True when the flattened ID lists differ in length or in membership. Example: [A, B, B]
        /// and [A, B, C] have equal counts but C is missing from one, so true; [A, A, B] and [A, B,
        /// B] give false, because Except ignores repeats.
        /// </summary>
        static bool CheckForElementDifferences(RibbonItem src, RibbonItem tgt)
        {
            IEnumerable<string> srcItems = RibbonHelper.Flatten(src).Select(x => x.ElementID);
            IEnumerable<string> tgtItems = RibbonHelper.Flatten(tgt).Select(x => x.ElementID);

            if (tgtItems.Count() == srcItems.Count())
            {
                if (tgtItems.Except(srcItems).Count() > 0 || srcItems.Except(tgtItems).Count() > 0) { return true; }
                else { return false; }
            }
            else { return true; }
        }

        /// <summary>
        /// Finds the owning panel source (the item itself or its nearest panel ancestor). It climbs
        /// from the item until the panel's Items indexer finds the ElementID, then reports whether
        /// that direct child sits after the panel break.
        /// </summary>
        static bool IsInSlideOut(RibbonItem a)
        {
            RibbonPanelSource p = (a is RibbonPanelSource) ? a as RibbonPanelSource : RibbonHelper.FindParent<RibbonPanelSource>(a) as RibbonPanelSource;
            RibbonPanelBreak pb = RibbonHelper.FindElement<RibbonPanelBreak>(p.Items).FirstOrDefault();

            //No panela break, no slideout
            if (pb == null) { return false; }

            RibbonItem i = a;
            while (p.Items[i.ElementID] == null)
            {
                i = i.Parent as RibbonItem;
                if (i == null) { break; }
            }

            return p.Items.IndexOf(i) > p.Items.IndexOf(pb);
        }

        /// <summary>
        /// True when any direct child has an older revision than the item, using the Revision
        /// comparison operator; items without Items, or with no older child, give false.
        /// </summary>
        static bool HasOldElements(RibbonItem a)
        {
            //a is a button or a split button...
            PropertyInfo items = a.GetType().GetProperty("Items");
            if (items != null)
            {
                RibbonItemCollection col = items.GetValue(a) as RibbonItemCollection;
                foreach (RibbonItem rr in col.Cast<RibbonItem>())
                {
                    if (rr.Revision < a.Revision) { return true; }
                }
            }

            return false;
        }

        #endregion
        #region Order and Order Helper
        /// <summary>
        /// Returns the IDs of the items just before and after the item in the source collection,
        /// with null at either end. Example: [A, B, C] gives [A, C] for B, [null, B] for A and [B,
        /// null] for C.
        /// </summary>
        static string[] GetFramingElementIDs<T>(RibbonItem a, RibbonItemsCollectionBase<T> sourceCollection) where T : RibbonItem
        {
            int i = sourceCollection.IndexOf(a.ElementID);

            string previousElementID = null;
            string nextElementID = null;

            if (i > 0) { previousElementID = sourceCollection[i - 1].ElementID; }
            if (i < sourceCollection.Count - 1) { nextElementID = sourceCollection[i + 1].ElementID; }

            return new string[] { previousElementID, nextElementID };
        }

        /// <summary>
        /// Same placement rule as for top-level sources. After the previous neighbour when both
        /// neighbours exist in the target; at index 0 when the previous one is missing; appended
        /// when only the next one is missing. Example: source [X, A, Y] and target [X, Q, Y] give
        /// [X, A, Q, Y].
        /// </summary>
        static void AddOrInsertElement(RibbonItem a, RibbonItemCollection sourceCollection, RibbonItemCollection targetCollection)
        {
            string[] framingElementIDs = GetFramingElementIDs(a, sourceCollection);
            if (framingElementIDs == null)
            {
                targetCollection.Add(a);
                return;
            }

            int idx1 = framingElementIDs[0] == null ? -1 : targetCollection.IndexOf(framingElementIDs[0]);
            int idx2 = framingElementIDs[1] == null ? -1 : targetCollection.IndexOf(framingElementIDs[1]);
            if (idx1 >= 0 && idx2 >= 0)
            {
                targetCollection.Insert(idx1 + 1, a);
            }
            else if (idx1 < 0)
            {
                targetCollection.Insert(0, a);
            }
            else if (idx2 < 0)
            {
                targetCollection.Add(a);
            }
        }
        #endregion
        
        /// <summary>
        /// Reports a waypoint through CipUtils with two attributes, the panel name and its state;
        /// the attribute and waypoint keys come from getMacroString.
        /// </summary>
        private static void CIPLogPanelState(string name, string state)
        {
            Dictionary<string, string> atts = new Dictionary<string, string>();
            atts.Add(CipUtils.Instance().getMacroString("ACCIP_ATTRIBUTE_SEAMLESS_DELIVERY_TARGETPANEL_NAME"), name);
            atts.Add(CipUtils.Instance().getMacroString("ACCIP_ATTRIBUTE_SEAMLESS_DELIVERY_TARGETPANEL_STATE"), state);

            CipUtils.Instance().WaypointReachedWithAttributes(
            CipUtils.Instance().getMacroString("ACCIP_WAYPOINT_SEAMLESS_DELIVERY"),
            CipUtils.Instance().getMacroString("ACCIP_STATE_SEAMLESS_DELIVERY_TARGETPANEL"),
            atts);
        }
    }
}
