/*
 * Tests the ribbon merge of the sample update CUIX into the user's CUIX and its rollback, reading
 * the result back with CustomizationSection to check panels, rows, tab and workspace references
 * and revision marks. The constructor writes fresh copies of both files into a new temporary
 * folder, so tests that rewrite the user file cannot affect each other. Merge runs a CUIMergeTask
 * at UpdateVersion 1 under the name "acad.task". The rollback tests then call
 * CUIUnmerger.RunUnmerge with that same version and name, and expect only elements marked with
 * both to go.
 */
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Customization;
using Xunit;

namespace Autodesk.AutoCAD.AcSeamless.Tests
{
    public class CuiMergeTests
    {
        private readonly string user, update;

        public CuiMergeTests()
        {
            // Called for each test instance, before any CustomizationSection is built in that
            // test.
            Utils.InitCUIForTest();
            // xUnit creates a new class instance for each test, so every test gets its own folder
            // and unmerged copies.
            var folder = Directory.CreateTempSubdirectory().FullName;
            user = CuiFiles.Write(folder, "acad.cuix", CuiFiles.User);
            update = CuiFiles.Write(folder, "update.cuix", CuiFiles.Update);
        }

        /// <summary>
        /// Keeps collection order, so the Assert.Equal calls on these arrays check order as well as
        /// membership.
        /// </summary>
        private static string[] Ids(RibbonItemCollection items) => items.Cast<RibbonItem>().Select(i => i.ElementID).ToArray();

        private void Merge()
        {
            // Run must return true; the name passed to it is what the tests later expect as
            // UpdateSource on merged elements.
            Assert.True(new CUIMergeTask { SourceFile = update, TargetFile = user, UpdateVersion = 1 }.Run("acad.task"));
        }

        [Fact]
        public void UpdateIsMergedIntoTheUsersCuixOnce()
        {
            Merge();

            var cui = new CustomizationSection(user);
            Assert.Empty(cui.CUIParseError);
            var panels = cui.MenuGroup.RibbonRoot.RibbonPanelSources;
            // The update's new panel P_NEW is appended after the user's two panels.
            Assert.Equal(new[] { "P_DRAW", "P_MINE", "P_NEW" }, panels.Cast<RibbonPanelSource>().Select(p => p.ElementID));
            // The update's row R_DRAW2 lands after the user's own R_DRAW1 in the existing panel.
            Assert.Equal(new[] { "R_DRAW1", "R_DRAW2" }, Ids(panels["P_DRAW"].Items));
            var row = (RibbonRow)panels["P_DRAW"].Items["R_DRAW2"];
            // The merged row holds exactly one item, and it must be a command button.
            Assert.Equal("B_ARC", Assert.IsType<RibbonCommandButton>(Assert.Single(row.Items.Cast<RibbonItem>())).ElementID);
            var newRow = (RibbonRow)panels["P_NEW"].Items["R_NEW"];
            Assert.Equal(new[] { "B_NEW" }, Ids(newRow.Items));
            // Every element the merge added carries the update's version 1.
            Assert.All(new RibbonItem[] { row, panels["P_NEW"], newRow, newRow.Items[0] }, e => Assert.Equal(1, e.Revision.UpdateVersion));
            // P_DRAW existed before, but it still gets the task name as UpdateSource once the
            // update has added to it.
            Assert.All(new RibbonItem[] { row, panels["P_NEW"], panels["P_DRAW"] }, e => Assert.Equal("acad.task", e.Revision.UpdateSource));
            // The button text comes from the update file.
            Assert.Equal("Compare", newRow.Items[0].Text.Value);
            // The tab gets the update's panel reference after the user's one.
            Assert.Equal(new[] { "PR_DRAW", "PR_NEW" }, Ids(cui.MenuGroup.RibbonRoot.RibbonTabSources["T_HOME"].Items));
            var tab = (WSRibbonTabSourceReference)cui.getWorkspace("Drafting").WorkspaceRibbonRoot.WorkspaceTabs[0];
            Assert.Equal(new[] { "P_DRAW", "P_NEW" }, tab.Panels.Cast<WSRibbonPanelSourceReference>().Select(p => p.PanelId));
            // The user's own elements stay as they were.
            Assert.Equal(0, panels["P_DRAW"].Items["R_DRAW1"].Revision.UpdateVersion);
            Assert.Equal(1, panels["P_MINE"].Revision.UserVersion);
            Assert.Equal(new[] { "R_MINE" }, Ids(panels["P_MINE"].Items));

            // A second merge at the same version and source is reported as SKIPPED, which is what
            // "once" in the test name asserts.
            Assert.Equal(CUIXMergeResult.SKIPPED, new RibbonMerger().MergeCUIX(update, user, 1, "acad.task"));
        }

        [Fact]
        public void UpdateFollowsTheUsersLayoutAndBringsNewWorkspaceTabs()
        {
            // The user moved R_DRAW2 into a row panel; the update adds a button to it, a new button to the user's split
            // button S1 (in a new row), a new tab in the workspace, and a workspace without revision.
            File.WriteAllText(user, CuiFiles.User.Replace("<RibbonCommandButton UID=\"B_LINE\" Text=\"Line\"><Revision /></RibbonCommandButton>", """
                <RibbonCommandButton UID="B_LINE" Text="Line"><Revision /></RibbonCommandButton>
                <RibbonSplitButton UID="S1" Text="S"><Revision /><RibbonCommandButton UID="B_A" Text="A"><Revision /></RibbonCommandButton></RibbonSplitButton>
                <RibbonRowPanel UID="RP"><Revision /><RibbonRow UID="R_DRAW2"><Revision /><RibbonCommandButton UID="B_OLD" Text="Old"><Revision /></RibbonCommandButton></RibbonRow></RibbonRowPanel>
                """));
            // Each Replace needs its text to match exactly, including the newline and indentation
            // after B_ARC. If nothing matches, the file is written unchanged and only the asserts
            // below fail.
            File.WriteAllText(update, CuiFiles.Update.Replace("<RibbonCommandButton UID=\"B_ARC\" Text=\"Arc\"><Revision UpdateVersion=\"1\" /></RibbonCommandButton>\n      </RibbonRow>", """
                <RibbonCommandButton UID="B_OLD" Text="Old"><Revision /></RibbonCommandButton><RibbonCommandButton UID="B_ARC" Text="Arc"><Revision UpdateVersion="1" /></RibbonCommandButton></RibbonRow>
                <RibbonRow UID="R_DRAW3"><Revision UpdateVersion="1" /><RibbonSplitButton UID="S1" Text="S"><Revision UpdateVersion="1" />
                  <RibbonCommandButton UID="B_A" Text="A"><Revision /></RibbonCommandButton><RibbonCommandButton UID="B_NEWC" Text="N"><Revision UpdateVersion="1" /></RibbonCommandButton></RibbonSplitButton></RibbonRow>
                """).Replace("</RibbonRoot>", """
                <RibbonTabSource UID="T_NEW" Text="New"><Revision UpdateVersion="1" /><RibbonPanelSourceReference UID="PR_NEW2" PanelId="P_NEW"><Revision UpdateVersion="1" /></RibbonPanelSourceReference></RibbonTabSource></RibbonRoot>
                """).Replace("</WSRibbonRoot>", """
                <WSRibbonTabSourceReference UID="WST_NEW" TabId="T_NEW"><Revision UpdateVersion="1" /><WSRibbonPanelSourceReference UID="WSP_NEW2" PanelId="P_NEW"><Revision UpdateVersion="1" /></WSRibbonPanelSourceReference></WSRibbonTabSourceReference></WSRibbonRoot>
                """).Replace("</MenuGroup>", "<Workspace UID=\"WS_3D\" Name=\"3D\" /></MenuGroup>"));

            Merge();

            var cui = new CustomizationSection(user);
            var row1 = (RibbonRow)cui.MenuGroup.RibbonRoot.RibbonPanelSources["P_DRAW"].Items["R_DRAW1"];
            // R_DRAW2 is found where the user moved it, inside RP in R_DRAW1, with the update's
            // B_ARC after the existing B_OLD.
            Assert.Equal(new[] { "B_OLD", "B_ARC" }, Ids(((RibbonRow)((RibbonRowPanel)row1.Items["RP"]).Items["R_DRAW2"]).Items));
            // S1 is looked up in the update's new row R_DRAW3, and it holds the user's B_A
            // followed by the new B_NEWC.
            var split = (RibbonSplitButton)((RibbonRow)cui.MenuGroup.RibbonRoot.RibbonPanelSources["P_DRAW"].Items["R_DRAW3"]).Items["S1"];
            Assert.Equal(new[] { "B_A", "B_NEWC" }, Ids(split.Items));
            var tabs = cui.getWorkspace("Drafting").WorkspaceRibbonRoot.WorkspaceTabs;
            // The update's workspace tab is appended after the user's WST_HOME.
            Assert.Equal(new[] { "WST_HOME", "WST_NEW" }, tabs.Cast<WSRibbonTabSourceReference>().Select(t => t.ElementID));
            Assert.Equal("P_NEW", Assert.Single(tabs[1].Panels.Cast<WSRibbonPanelSourceReference>()).PanelId);
        }

        [Fact]
        public void RollbackTakesTheUpdateOutAndKeepsTheRest()
        {
            Merge();

            Assert.True(new CUIUnmerger().RunUnmerge(user, 1, "acad.task"));

            var cui = new CustomizationSection(user);
            var panels = cui.MenuGroup.RibbonRoot.RibbonPanelSources;
            // The panel the update added is gone.
            Assert.Equal(new[] { "P_DRAW", "P_MINE" }, panels.Cast<RibbonPanelSource>().Select(p => p.ElementID));
            Assert.Equal(new[] { "R_DRAW1" }, Ids(panels["P_DRAW"].Items));
            // P_DRAW stays, but its revision goes back to version 0 with no UpdateSource.
            Assert.Equal(0, panels["P_DRAW"].Revision.UpdateVersion);
            Assert.Null(panels["P_DRAW"].Revision.UpdateSource);
            Assert.Equal(new[] { "PR_DRAW" }, Ids(cui.MenuGroup.RibbonRoot.RibbonTabSources["T_HOME"].Items));
            var tab = (WSRibbonTabSourceReference)cui.getWorkspace("Drafting").WorkspaceRibbonRoot.WorkspaceTabs[0];
            // Only the workspace panel reference the update added is removed.
            Assert.Equal(new[] { "P_DRAW" }, tab.Panels.Cast<WSRibbonPanelSourceReference>().Select(p => p.PanelId));
            Assert.Equal(1, panels["P_MINE"].Revision.UserVersion);
            // RunUnmerge at version 0 for the same task returns false.
            Assert.False(new CUIUnmerger().RunUnmerge(user, 0, "acad.task"));
        }

        [Fact]
        public void RollbackLeavesWhatTheUpdateDidNotBring()
        {
            Merge();
            // An item and a panel reference without revision, another task's panel reference, and the update's workspace without ribbon.
            File.WriteAllText(user, File.ReadAllText(user).Replace("<RibbonRow UID=\"R_DRAW1\">", "<RibbonSeparator UID=\"SEP_X\" /><RibbonRow UID=\"R_DRAW1\">")
                .Replace("<WSRibbonPanelSourceReference UID=\"WSP_DRAW\"", "<WSRibbonPanelSourceReference UID=\"WSP_X\" PanelId=\"P_MINE\" /><WSRibbonPanelSourceReference UID=\"WSP_O\" PanelId=\"P_MINE\"><Revision UpdateVersion=\"1\" UpdateSource=\"other.task\" /></WSRibbonPanelSourceReference><WSRibbonPanelSourceReference UID=\"WSP_DRAW\"")
                .Replace("</MenuGroup>", "<Workspace UID=\"WS_E\" Name=\"E\"><Revision UpdateVersion=\"1\" UpdateSource=\"acad.task\" /></Workspace></MenuGroup>"));

            Assert.True(new CUIUnmerger().RunUnmerge(user, 1, "acad.task"));

            var cui = new CustomizationSection(user);
            // SEP_X, which has no revision, stays in the panel.
            Assert.Equal(new[] { "SEP_X", "R_DRAW1" }, Ids(cui.MenuGroup.RibbonRoot.RibbonPanelSources["P_DRAW"].Items));
            var tab = (WSRibbonTabSourceReference)cui.getWorkspace("Drafting").WorkspaceRibbonRoot.WorkspaceTabs[0];
            // WSP_X has no revision and WSP_O names another task; both stay, in their order before
            // WSP_DRAW.
            Assert.Equal(new[] { "WSP_X", "WSP_O", "WSP_DRAW" }, tab.Panels.Cast<WSRibbonPanelSourceReference>().Select(p => p.ElementID));
            // WS_E is removed although it has no ribbon, because its revision names this version
            // and task.
            Assert.Null(cui.getWorkspace("E"));
        }
    }
}
