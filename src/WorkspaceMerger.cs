/*
 * Merges ribbon panels from one CUIX file's workspaces into another's and saves the target. Only
 * elements whose revision UpdateVersion equals the requested version are merged. MergeCUIX loads
 * both files and sets the shared fields that the private methods read, so it must run first. It
 * then walks source workspaces to same-named target workspaces, ribbon tabs, and panel references.
 * Each added panel and its ancestors are stamped with the update version and source.
 */
using System;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.AcSeamless
{
    public enum CUIXMergeResult
    {
        /// <summary>
        /// SUCCESS and FAILURE are aliases of OK and ERROR.
        /// </summary>
        OK = 0,
        SKIPPED = 1,
        ERROR = 2,
        SUCCESS = OK,
        FAILURE = ERROR,
    }

    class WorkspaceMerger
    {
        /// <summary>
        /// Set anew by each MergeCUIX call and read by the private merge methods.
        /// </summary>
        private CustomizationSection CUISource;
        private CustomizationSection CUITarget;
        /// <summary>
        /// Written into the revision of each added panel and its ancestors.
        /// </summary>
        private string UpdateSource;

        public WorkspaceMerger()
        {
        }

        public CUIXMergeResult MergeCUIX(string srcFile, string dstFile, int updateVersion, string updateSource)
        {
            try
            {
                this.CUISource = new CustomizationSection(srcFile);
                this.CUITarget = new CustomizationSection(dstFile);
                this.UpdateSource = updateSource;
                if (CUISource == null || CUITarget == null)
                {
                    return CUIXMergeResult.SKIPPED;
                }

                // OK only when the merge reports success and the target saves; the source file is
                // never saved. Any exception is logged at Info level and becomes ERROR.
                if (MergeWorkspaceRibbonRoot(updateVersion))
                {
                    return this.CUITarget.Save() ? CUIXMergeResult.OK : CUIXMergeResult.ERROR;
                }

                return CUIXMergeResult.ERROR;
            }
            catch (System.Exception e)
            {
                Logger.Log(Logger.Level.Info, e.Message);
                return CUIXMergeResult.ERROR;
            }            
        }

        private bool MergeWorkspaceRibbonRoot(int updateVersion)
        {
            bool success = true;
            if (CUISource.Workspaces != null)
            {
                foreach (Workspace wsItem in CUISource.Workspaces)
                {
#pragma warning disable CS8602 // Dereference of a possibly null reference.
                    // Only workspaces stamped with this update version are merged. A workspace
                    // missing from the target is logged and skipped, without counting as a
                    // failure.
                    if (wsItem.Revision != null && wsItem.Revision.UpdateVersion == updateVersion)
#pragma warning restore CS8602 // Dereference of a possibly null reference.
                    {
                        Workspace tgtWS = this.CUITarget.getWorkspace(wsItem.Name);
                        if (tgtWS != null)
                        {
                            // MergeWorkspace only returns true, so a failure inside it reaches
                            // MergeCUIX only as an exception.
                            success &= MergeWorkspace(wsItem, tgtWS, updateVersion);
                        }
                        else
                        {
                            Logger.Log(Logger.Level.Verbose, string.Format("WS Merge - Workspace {0} not found in target.", wsItem.Name));
                        }
                    }
                }
            }
            return success;
        }

        private bool MergeWorkspace(Workspace source, Workspace target, int updateVersion)
        {
            if (source.WorkspaceRibbonRoot != null && source.WorkspaceRibbonRoot.WorkspaceTabs != null)
            {
                foreach (WSRibbonTabSourceReference wsTab in source.WorkspaceRibbonRoot.WorkspaceTabs)
                {
                    // Tabs must carry the requested update version and have a panel collection to
                    // be considered.
                    if (wsTab.Revision != null && wsTab.Revision.UpdateVersion == updateVersion && wsTab.Panels != null)
                    {
                        WSRibbonTabSourceReference? wsTabTgt = null;
                        // A matching target tab is searched for only when the TabId exists in both
                        // UID tables; otherwise a new tab is always created.
                        if (this.CUISource.UIDTable.Contains(wsTab.TabId) && this.CUITarget.UIDTable.Contains(wsTab.TabId))
                        {
                            foreach (WSRibbonTabSourceReference item in target.WorkspaceRibbonRoot.WorkspaceTabs)
                            {
#pragma warning disable CS8602 // Dereference of a possibly null reference.
                                if (wsTab.TabId.Equals(item.TabId))
#pragma warning restore CS8602 // Dereference of a possibly null reference.
                                {
                                    wsTabTgt = item;
                                    break;
                                }
                            }
                        }

                        if (wsTabTgt == null)
                        {
                            // The new tab copies the source tab, keeps its ElementID, starts with
                            // no panels and is hidden. It is then appended to the target
                            // workspace's tabs.
                            wsTabTgt = new WSRibbonTabSourceReference(target.WorkspaceRibbonRoot);
                            wsTabTgt.CopyFrom(wsTab);
                            wsTabTgt.Panels.Clear();
                            wsTabTgt.ElementID = wsTab.ElementID;
                            wsTabTgt.Show = false;
                            target.WorkspaceRibbonRoot.WorkspaceTabs.Add(wsTabTgt);
                        }

                        // Each panel stamped with the version is cloned into the target tab only
                        // when its PanelId exists in both files. Panels already in the target tab
                        // are not checked, so merging the same panel again appends another
                        // reference.
                        foreach (WSRibbonPanelSourceReference panelItem in wsTab.Panels)
                        {
                            if (panelItem.Revision != null && panelItem.Revision.UpdateVersion == updateVersion)
                            {
                                if (this.CUISource.UIDTable.Contains(panelItem.PanelId) && this.CUITarget.UIDTable.Contains(panelItem.PanelId))
                                {
                                    var newPanel = panelItem.Clone();
                                    if (this.CUITarget.UIDTable.Contains(panelItem.ElementID))
                                    {
                                        Logger.Log(Logger.Level.Verbose, string.Format("WS Merge - Panel ID {0} already exists!", panelItem.ElementID));
                                    }
                                    wsTabTgt.Panels.Add(newPanel);
#pragma warning disable CS8602 // Dereference of a possibly null reference.
                                    // The source ElementID is copied onto the clone only when the
                                    // target does not already use it. The clone is already in the
                                    // tab when its ID is set.
                                    if (!this.CUITarget.UIDTable.Contains(panelItem.ElementID))
                                    {
#pragma warning restore CS8602 // Dereference of a possibly null reference.
                                        newPanel.ElementID = panelItem.ElementID;
                                    }
                                    Logger.Log(Logger.Level.Verbose, string.Format("WS Merge - Panel {0} added to {1}.", panelItem.PanelId, wsTab.ElementID));
                                    // Stamps the new panel reference and every ancestor up to the
                                    // workspace with this update version and source.
                                    this.UpdateParentRevision(newPanel, updateVersion);
                                }
                                else
                                {
                                    Logger.Log(Logger.Level.Verbose, string.Format("WS Merge - Panel ID {0} not found.", panelItem.PanelId));
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }



        private void UpdateParentRevision(CustomizationElement elem, int updateVersion)
        {
            if (elem != null)
            {
#pragma warning disable CS8602 // Dereference of a possibly null reference.
                elem.Revision.SerializedUpdateVersion = updateVersion;
                elem.Revision.SerializedUpdateSource = this.UpdateSource;
#pragma warning restore CS8602 // Dereference of a possibly null reference.
                // The recursion stops when Parent is null or is not a CustomizationElement.
                this.UpdateParentRevision(elem.Parent as CustomizationElement, updateVersion);
            }
        }
    }
}
