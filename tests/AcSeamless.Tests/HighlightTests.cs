/*
 * Tests the visited-tab record behind the Show New badges and the choice of highlighted items, on
 * sample sessions started through HostTests.
 */
using Acad;
using Autodesk.Internal.Windows;
using Xunit;

namespace Autodesk.AutoCAD.AcSeamless.Tests
{
    // What the Show New highlights rest on that runs without WPF: the visited tabs and the highlights chosen.
    public class HighlightTests
    {
        [Fact]
        public void VisitedTabsSpinOnceAndAreKeptAcrossSessions()
        {
            var session = HostTests.Session();
            HostTests.Start();
            // Animations are switched off first, so the true that follows shows BeginTabAnimations
            // switched them on.
            Badge.EnableAnimations = false;

            Assert.True(BadgeAnimationsManager.BeginTabAnimations("PARAMETRIC"));
            Assert.True(Badge.EnableAnimations);
            BadgeAnimationsManager.EndTabAnimations();
            Assert.False(Badge.EnableAnimations);
            // The tab is now visited, so a second call for it starts nothing.
            Assert.False(BadgeAnimationsManager.BeginTabAnimations("PARAMETRIC"));
            BadgeAnimationsManager.EndTabAnimations();

            // After commit, close and reopen, the visited list can only come from saved state.
            Assert.True(Updates.CommitSerialization());
            Host.Close(session);
            Host.Open(session);
            HostTests.Start();
            BadgeAnimationsManager.EnablePersistentAnimations();
            BadgeAnimationsManager.DisablePersistentAnimations();
            // After the restart the tab counts as unvisited until DeserializeVisitedTabs reads the
            // saved list.
            Assert.False(BadgeAnimationsManager.IsTabVisited("PARAMETRIC"));

            Assert.True(BadgeAnimationsManager.DeserializeVisitedTabs());
            Assert.True(BadgeAnimationsManager.IsTabVisited("PARAMETRIC"));
        }

        [Fact]
        public void HighlightsNewSinceThePreviousLevelAreChosen()
        {
            // Update level 2 with a recorded revision of 1 makes level 1 the previous one, so only
            // what is new since 1 is highlighted.
            HostTests.Session(s => s.Replace("\"update\": 1", "\"update\": 2"), r => r.Replace("Revision\"=\"0\"", "Revision\"=\"1\""));

            var updates = new Updates();

            Assert.Equal("ID_QUICKMEASURE", Assert.Single(updates.HighlightItems).HelpID);
            Assert.True(updates.UpdatePresent && updates.NewUpdatePresent);
        }
    }
}
