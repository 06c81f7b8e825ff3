/*
 * Finds every reference to one ribbon panel across a customization section's workspaces. A lazy
 * iterator walks each workspace's ribbon tabs and their panels, yielding workspace name, tab ID
 * and reference for each match.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Customization;

namespace Autodesk.AutoCAD.AcSeamless
{
    internal static class WorkspaceHelper
    {
        public struct PanelReferenceInfo
        {
            public string WorkspaceName { get; set; }
            public string TabName { get; set; }
            public WSRibbonPanelSourceReference PanelReference { get; set; }
        }

        /// <summary>
        /// Runs only when enumerated; a panel placed in several tabs or workspaces yields one entry
        /// per placement.
        /// </summary>
        public static IEnumerable<PanelReferenceInfo> GetWSReferencesOf(CustomizationSection cui, string panelID)
        {
            // Missing workspaces, ribbon roots, tab lists or panel lists are skipped, so that
            // branch yields nothing.
            if (cui.Workspaces != null)
            {
                foreach (Workspace src in cui.Workspaces)
                {
                    if (src.WorkspaceRibbonRoot != null && src.WorkspaceRibbonRoot.WorkspaceTabs != null)
                    {
                        foreach (WSRibbonTabSourceReference wsTab in src.WorkspaceRibbonRoot.WorkspaceTabs)
                        {
                            if (wsTab.Panels != null)
                            {
                                foreach (WSRibbonPanelSourceReference panel in wsTab.Panels)
                                {
                                    // Exact ordinal, case-sensitive comparison; differently cased
                                    // IDs do not match.
                                    if (panel.PanelId.Equals(panelID))
                                    {
                                        yield return new PanelReferenceInfo()
                                        {
                                            WorkspaceName = src.Name,
                                            TabName = wsTab.TabId,
                                            PanelReference = panel
                                        };
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
