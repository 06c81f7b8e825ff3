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
            Utils.InitCUIForTest();
            var folder = Directory.CreateTempSubdirectory().FullName;
            user = CuiFiles.Write(folder, "acad.cuix", CuiFiles.User);
            update = CuiFiles.Write(folder, "update.cuix", CuiFiles.Update);
        }

        private static string[] Ids(RibbonItemCollection items) => items.Cast<RibbonItem>().Select(i => i.ElementID).ToArray();

        private void Merge()
        {
            Assert.True(new CUIMergeTask { SourceFile = update, TargetFile = user, UpdateVersion = 1 }.Run("acad.task"));
        }

        [Fact]
        public void UpdateIsMergedIntoTheUsersCuixOnce()
        {
            Merge();

            var cui = new CustomizationSection(user);
            Assert.Empty(cui.CUIParseError);
            var panels = cui.MenuGroup.RibbonRoot.RibbonPanelSources;
            Assert.Equal(new[] { "P_DRAW", "P_MINE", "P_NEW" }, panels.Cast<RibbonPanelSource>().Select(p => p.ElementID));
            Assert.Equal(new[] { "R_DRAW1", "R_DRAW2" }, Ids(panels["P_DRAW"].Items));
            var row = (RibbonRow)panels["P_DRAW"].Items["R_DRAW2"];
            Assert.Equal("B_ARC", Assert.IsType<RibbonCommandButton>(Assert.Single(row.Items.Cast<RibbonItem>())).ElementID);
            var newRow = (RibbonRow)panels["P_NEW"].Items["R_NEW"];
            Assert.Equal(new[] { "B_NEW" }, Ids(newRow.Items));
            Assert.All(new RibbonItem[] { row, panels["P_NEW"], newRow, newRow.Items[0] }, e => Assert.Equal(1, e.Revision.UpdateVersion));
            Assert.All(new RibbonItem[] { row, panels["P_NEW"], panels["P_DRAW"] }, e => Assert.Equal("acad.task", e.Revision.UpdateSource));
            Assert.Equal("Compare", newRow.Items[0].Text.Value);
            Assert.Equal(new[] { "PR_DRAW", "PR_NEW" }, Ids(cui.MenuGroup.RibbonRoot.RibbonTabSources["T_HOME"].Items));
            var tab = (WSRibbonTabSourceReference)cui.getWorkspace("Drafting").WorkspaceRibbonRoot.WorkspaceTabs[0];
            Assert.Equal(new[] { "P_DRAW", "P_NEW" }, tab.Panels.Cast<WSRibbonPanelSourceReference>().Select(p => p.PanelId));
            // The user's own elements stay as they were.
            Assert.Equal(0, panels["P_DRAW"].Items["R_DRAW1"].Revision.UpdateVersion);
            Assert.Equal(1, panels["P_MINE"].Revision.UserVersion);
            Assert.Equal(new[] { "R_MINE" }, Ids(panels["P_MINE"].Items));

            Assert.Equal(CUIXMergeResult.SKIPPED, new RibbonMerger().MergeCUIX(update, user, 1, "acad.task"));
        }

        [Fact]
        public void RollbackTakesTheUpdateOutAndKeepsTheRest()
        {
            Merge();

            Assert.True(new CUIUnmerger().RunUnmerge(user, 1, "acad.task"));

            var cui = new CustomizationSection(user);
            var panels = cui.MenuGroup.RibbonRoot.RibbonPanelSources;
            Assert.Equal(new[] { "P_DRAW", "P_MINE" }, panels.Cast<RibbonPanelSource>().Select(p => p.ElementID));
            Assert.Equal(new[] { "R_DRAW1" }, Ids(panels["P_DRAW"].Items));
            Assert.Equal(0, panels["P_DRAW"].Revision.UpdateVersion);
            Assert.Null(panels["P_DRAW"].Revision.UpdateSource);
            Assert.Equal(new[] { "PR_DRAW" }, Ids(cui.MenuGroup.RibbonRoot.RibbonTabSources["T_HOME"].Items));
            var tab = (WSRibbonTabSourceReference)cui.getWorkspace("Drafting").WorkspaceRibbonRoot.WorkspaceTabs[0];
            Assert.Equal(new[] { "P_DRAW" }, tab.Panels.Cast<WSRibbonPanelSourceReference>().Select(p => p.PanelId));
            Assert.Equal(1, panels["P_MINE"].Revision.UserVersion);
            Assert.False(new CUIUnmerger().RunUnmerge(user, 0, "acad.task"));
        }
    }
}
