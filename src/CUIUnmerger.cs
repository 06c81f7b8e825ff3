/*
 * Rolls back ribbon and workspace customizations that a seamless update merged into CUIX menu
 * files, one update revision at a time. UnmergeCUIX picks the profiles for the current locale,
 * resolves each menu file, and filters profiles for non-vanilla products. It then calls RunUnmerge
 * for every revision from the previous highest down to just above the current one. RunUnmerge
 * loads the file into the shared CUI field and runs menu-item, ribbon and workspace passes, then
 * saves only if all of them succeed. Elements tagged with the revision are removed when nothing
 * else remains under them; otherwise their update version steps back by one.
 */
using Autodesk.AutoCAD.AcSeamless.NativeMethods;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using static Autodesk.AutoCAD.AcSeamless.RibbonMerger;

namespace Autodesk.AutoCAD.AcSeamless
{
    internal partial class CUIUnmerger
    {
        /// <summary>
        /// Holds the section loaded by the latest RunUnmerge call, and the private passes work on
        /// it.
        /// </summary>
        private CustomizationSection CUI;
        public CUIUnmerger()
        {
        }

        /// <summary>
        /// The task file name is matched against each element's UpdateSource. Results of every
        /// profile and revision are combined with AND, and any exception makes the whole call
        /// return false.
        /// </summary>
        public static bool UnmergeCUIX(Updates.PerProductUpdateState updState, string taskFileName)
        {
            try
            {
                Logger.Log(Logger.Level.Info, "[Seamless] Unmerging CUI...");
                bool success = true;

                var cLocale = Utils.GetCurrentLocale();

                // Only profiles whose LanguageCode equals the current locale's LCID are unmerged.
                foreach (var profile in updState.ProfileInfo.Where(x=>x.LanguageCode == cLocale.LCID))
                {
                    string cuixFile = profile.MenuFile;
                    if (String.IsNullOrEmpty(cuixFile)) continue;

                    // A menu file named without an extension is treated as a .cuix file.
                    if (String.IsNullOrEmpty(Path.GetExtension(cuixFile)))
                    {
                        cuixFile += ".cuix";
                    }

                    //If its a third party product, only update profiles belonging to AutoCAD that also belong to us as well
                    if (!Utils.IsVanillaAutoCAD())
                    {                        
                        // The lowercased file name is compared with the root product name plus
                        // ".cuix" when the profile carries no explicit flag.
                        string profileCuixName = Path.GetFileName(cuixFile).ToLower();
                        string mainCuixName = Utils.GetRootProductName() + ".cuix"; 

                        var isAutoCADProfile = true;

                        // An explicit IsAutoCADProfile value on the profile wins over the
                        // file-name comparison.
                        if (profile.IsAutoCADProfile.HasValue)
                        {
                            isAutoCADProfile = profile.IsAutoCADProfile.Value;
                        }
                        else
                        {
                            isAutoCADProfile = profileCuixName.Equals(mainCuixName);
                        }

                        // The profile is kept only for two pairings: an AutoCAD profile with the
                        // root product's ".task" file, or a non-AutoCAD profile with this
                        // product's ".task" file. Every other combination is skipped.
                        if (isAutoCADProfile == false || taskFileName.Equals(Utils.GetRootProductName() + ".task") == false)
                        {
                            if (isAutoCADProfile == true || taskFileName.Equals(UserData.GetProductName()?.ToLower() + ".task") == false)
                            {
                                Logger.Log(Logger.Level.Verbose, "Skipping unmerge for " + cuixFile);
                                continue;
                            }
                        }
                    }

                    CUIUnmerger unmerger = new CUIUnmerger();

                    // A missing revision value counts as 0.
                    var highestUpdate = updState.UpdatesPrevRevValue.HasValue ? updState.UpdatesPrevRevValue.Value : 0;
                    var currentUpdate = updState.UpdatesCurrRevValue.HasValue ? updState.UpdatesCurrRevValue.Value : 0;

                    // Walks downward and stops above the current revision. For example, previous 5
                    // and current 2 reverts 5, 4 and 3. If current is at least previous, nothing
                    // runs.
                    for (uint i = highestUpdate; i > currentUpdate; i--)
                    {
                        // A failed revision does not stop the loop; it only makes the final result
                        // false.
                        success &= unmerger.RunUnmerge(cuixFile, i, taskFileName);
                        Logger.Log(Logger.Level.Verbose, $"Removed Update {i} from {cuixFile}");
                    }
                }
                return success;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool RunUnmerge(string srcFile, uint revertVersion, string taskFileName)
        {
            // Revision 0 is never reverted, since a revision of 0 marks content with no update.
            if (revertVersion <= 0)
            {
                return false;
            }

            // The file is reloaded for every revision, so the previous revision's saved changes
            // are what this pass sees.
            CUI = new CustomizationSection(srcFile);
            if (CUI == null)
            {
                return false;
            }
            Logger.Log(Logger.Level.Info, "[Seamless] Unmerging " + srcFile + "...");
            // `&=` on bool always evaluates its right side, so all three passes run even after one
            // fails.
            var success = RunUnmergeRibbonMenuItem(revertVersion, taskFileName);
            success &= RunUnmergeRibbon(revertVersion, taskFileName);
            success &= RunUnmergeWorkspace(revertVersion, taskFileName);
            
            if (success)
            {
                // The file is written only when every pass succeeded, and the Save result becomes
                // the return value.
                success = CUI.Save();
            }
            return success;
        }

        /// <summary>
        /// Returns true when the item ends up with no children, which tells the caller it may
        /// remove the item. Items with no Items property, or with one that is not a
        /// CustomizationCollection, count as empty.
        /// </summary>
        private bool RecurseUnmergeRibbon(RibbonItem item, uint revertVersion)
        {
            // Try to get the Items property using reflection
            var itemsProperty = item.GetType().GetProperty("Items");
            if (itemsProperty == null)
            {
                // If there's no Items property, we can't recurse further
                return true;
            }

            CustomizationCollection items = itemsProperty.GetValue(item) as CustomizationCollection;

            if (items != null)
            {
                // Works on a snapshot list, so removing from the live collection below does not
                // disturb the loop.
                var queryItems = items.Cast<RibbonItem>().ToList();
                // Only children tagged with this revision are touched, so a parent that still
                // holds untagged children is never reported empty.
                foreach (var childItem in queryItems.Where(x => x.Revision?.UpdateVersion == revertVersion))
                {
                    if (RecurseUnmergeRibbon(childItem, revertVersion)) //child item was/is empty after removing additional items
                    {
                        // The parent's user version is captured before RemoveAt and written back
                        // afterwards, so the removal leaves it as it was.
                        int prevUserVersion = item.Revision != null ? item.Revision.UserVersion : 0;

                        items.RemoveAt(items.IndexOf(childItem.ElementID));

                        if (item.Revision != null)
                        {
                            item.Revision.SerializedUserVersion = prevUserVersion;
                        }
                        Logger.Log(Logger.Level.Verbose, childItem.ElementID + " of type " + childItem.GetType().ToString() + " removed.");
                    }
                    else
                    {
                        // The child keeps other content, so it stays and steps back one revision,
                        // for example 3 to 2. On reaching 0 its update type is reset.
                        childItem.Revision.SerializedUpdateVersion = (int)(revertVersion - 1);
                        if (childItem.Revision.SerializedUpdateVersion == 0)
                        {
                            childItem.Revision.SerializedUpdateType = UpdateType.Unspecified;
                        }
                        Logger.Log(Logger.Level.Verbose, $"{childItem.ElementID} of type {childItem.GetType().ToString()} version reverted to {childItem.Revision.SerializedUpdateVersion}.");
                    }
                }
                // Reports whether this item is now empty after its tagged children were handled.
                return items.Count == 0;
            }
            return true;
        }

        private bool RunUnmergeRibbon(uint revertVersion, string taskFileName)
        {
            // Only top-level source elements of this revision, of a ribbon source type and from
            // this task file are processed.
            var updRibbonItems = RibbonHelper.GetUpdateElements(CUI, (int)revertVersion);
            var queryRibbonItems = updRibbonItems.Cast<RibbonItem>().ToList();

            foreach (var item in queryRibbonItems.Where(x => RibbonMerger.IsRibbonSourceType(x) && x.Revision != null && x.Revision.UpdateVersion == revertVersion && x.Revision.UpdateSource == taskFileName))
            {
                // An emptied source is removed from the root collection that matches its runtime
                // type.
                if (RecurseUnmergeRibbon(item, revertVersion))
                {
                    if (item is RibbonPanelSource)
                    {
                        CUI.MenuGroup.RibbonRoot.RibbonPanelSources.Remove(item as RibbonPanelSource);
                    }
                    else if (item is RibbonTabSource)
                    {
                        CUI.MenuGroup.RibbonRoot.RibbonTabSources.Remove(item as RibbonTabSource);
                    }
                    else if (item is RibbonTabSelector)
                    {
                        CUI.MenuGroup.RibbonRoot.RibbonTabSelectors.Remove(item as RibbonTabSelector);
                    }
                    Logger.Log(Logger.Level.Verbose, item.ElementID + " of type " + item.GetType().ToString() + " removed.");
                }
                else
                {
                    // A kept source steps back one revision. Reaching 0 also clears its type and
                    // source, for example when reverting revision 1.
                    item.Revision.SerializedUpdateVersion = (int)(revertVersion - 1);
                    
                    if (item.Revision.SerializedUpdateVersion == 0)
                    {
                        item.Revision.SerializedUpdateType = UpdateType.Unspecified;
                        item.Revision.SerializedUpdateSource = null;
                    }                    
                    Logger.Log(Logger.Level.Verbose, $"{item.ElementID} of type {item.GetType().ToString()} version reverted to {item.Revision.SerializedUpdateVersion}.");

                }
            }
            return true;
        }

        private bool RunUnmergeWorkspace(uint revertVersion, string taskFileName)
        {
            // Work space merging can order the CUI in a specific way that errors later when de-merging causes there to be dangling references/relationships
            // de-merge all wsrp -> wstr -> wscui
            // we can assume that the ordering that we would want to remove elements is sequential because the require entries founds the ordering
            
            // find all workspace references in "parent" -> "child" order
            var updCuiItems = new List<CustomizationElement>();
            // Gathers matching workspaces, then their matching tab references, then those tabs'
            // matching panel references. A child is only considered when its parent matched.
            foreach(Workspace w in CUI.Workspaces)
            {
                if (w.Revision?.UpdateVersion == revertVersion && w.Revision?.UpdateSource == taskFileName)
                {
                    updCuiItems.Add(w);
                    // A missing ribbon root or tab list is replaced by an empty collection, so the
                    // loop simply does nothing.
                    foreach(WSRibbonTabSourceReference wstr in w.WorkspaceRibbonRoot?.WorkspaceTabs ?? new WorkspaceRibbonTabCollection())
                    {
                        if (wstr.Revision?.UpdateVersion == revertVersion && wstr.Revision?.UpdateSource == taskFileName)
                        {
                            updCuiItems.Add(wstr);
                            foreach(WSRibbonPanelSourceReference wsrp in wstr.Panels ?? new WorkspaceRibbonPanelCollection())
                            {
                                if (wsrp.Revision?.UpdateVersion == revertVersion && wsrp.Revision?.UpdateSource == taskFileName)
                                {
                                    updCuiItems.Add(wsrp);
                                }
                            }
                        }
                    }

                }
            }

            // be sure to re-route references correctly

            var newUpd = (int)(revertVersion - 1);

            // The first time a panel is removed from a tab, TryAdd keeps that tab's user version
            // from before any removal. Removal then runs child to parent so no reference is left
            // dangling, and kept nodes step back to revertVersion - 1.
            var tabUserVersions = new Dictionary<WSRibbonTabSourceReference, int>();
            // for each wsrp (WSRibbonPanelSourceReference) remove its references from the prev wstr (WSRibbonTabSourceReference)
            foreach(WSRibbonPanelSourceReference wsrp in updCuiItems.Where(x => x is WSRibbonPanelSourceReference).Cast<WSRibbonPanelSourceReference>())
            {
                // The panel reference's parent is taken to be a tab reference; the cast throws
                // otherwise.
                var wstr = (WSRibbonTabSourceReference)wsrp.Parent;
                tabUserVersions.TryAdd(wstr, wstr.Revision != null ? wstr.Revision.UserVersion : 0);
                wstr.Panels.Remove(wsrp);
            }
            // for each rstr (WSRibbonTabSourceReference) remove its reference from the prev wsrr (WSRibbonRoot)
            var rootUserVersions = new Dictionary<WSRibbonRoot, int>();
            foreach(WSRibbonTabSourceReference wstr in updCuiItems.Where(x => x is WSRibbonTabSourceReference).Cast<WSRibbonTabSourceReference>())
            {
                var wsrr = (WSRibbonRoot)wstr.Parent;
                rootUserVersions.TryAdd(wsrr, wsrr.Revision != null ? wsrr.Revision.UserVersion : 0);
                // The panel count already reflects removals from the previous loop, so a tab whose
                // panels all came from this revision is dropped.
                if (wstr.Panels.Count == 0)
                {
                    wsrr.WorkspaceTabs.Remove(wstr);
                }
                else
                {
                    // if we are removing items from a used node, re-roll it back...
                    wstr.Revision.SerializedUpdateVersion = newUpd;
                    if (tabUserVersions.ContainsKey(wstr)) // don't change the TS value if we didn't default the WSTR's version
                    {
                        // Both the tab source and the reference receive the user version captured
                        // for the reference.
                        if (wstr.TabSource != null && wstr.TabSource.Revision != null)
                        {
                            wstr.TabSource.Revision.SerializedUserVersion = tabUserVersions[wstr];
                        }
                        wstr.Revision.SerializedUserVersion = tabUserVersions[wstr];
                    }
                }
            }
            // for each wscui (Workspace) remove its reference from the prev cui (CustomizationSectionInternal)
            foreach(Workspace wscui in updCuiItems.Where(x => x is Workspace).Cast<Workspace>())
            {
                // A workspace with no ribbon root, or with no tabs left, is removed outright.
                if ((wscui.WorkspaceRibbonRoot?.WorkspaceTabs.Count ?? 0) == 0)
                {
                    CUI.Workspaces.Remove(wscui);
                }
                else
                {
                    // if we are removing items from a used node, re-roll it back...
                    wscui.Revision.SerializedUpdateVersion = newUpd;
                    wscui.WorkspaceRibbonRoot.Revision.SerializedUpdateVersion = newUpd;
                    // The root's user version is restored only when a tab under it was processed
                    // above.
                    if (rootUserVersions.ContainsKey(wscui.WorkspaceRibbonRoot))
                    {
                        wscui.WorkspaceRibbonRoot.Revision.SerializedUserVersion = rootUserVersions[wscui.WorkspaceRibbonRoot];
                    }
                }
            }
            return true;
        }
    }
}
