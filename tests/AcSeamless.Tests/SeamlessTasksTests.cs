/*
 * Tests parsing of task files and the diff between the update's tasks and the user's, using files
 * written by TaskFile. The assembly attribute turns off parallel runs across every test class, so
 * tests that open sessions, write the registry or change files never overlap.
 */
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Autodesk.AutoCAD.AcSeamless.Tests
{
    public class SeamlessTasksTests
    {
        /// <summary>
        /// Each "Type:Id" string becomes one task whose xsi:type selects the subclass Parse
        /// creates. For example, "PGPMergeTask:2026.1.PGP" gives type PGPMergeTask with ID
        /// 2026.1.PGP, and every task gets UpdateVersion 1.
        /// </summary>
        internal static string TaskFile(string folder, string name, params string[] tasks)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, "<SeamlessTasks xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">"
                + string.Concat(tasks.Select(t => $"<SeamlessTask xsi:type=\"{t.Split(':')[0]}\"><ID>{t.Split(':')[1]}</ID><UpdateVersion>1</UpdateVersion></SeamlessTask>"))
                + "</SeamlessTasks>");
            return path;
        }

        [Fact]
        public void DiffHoldsTheUpdatesTasksThatTheUserLacks()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var global = SeamlessTasks.Parse(TaskFile(folder, "acad.task", "CUIMergeTask:2026.1.CUI", "PGPMergeTask:2026.1.PGP"));
            var local = SeamlessTasks.Parse(TaskFile(folder, "local.task", "PGPMergeTask:2026.1.PGP"));

            Assert.IsType<CUIMergeTask>(global.Tasks[0]);
            Assert.IsType<PGPMergeTask>(global.Tasks[1]);
            // TaskFileName is the task file's name without its extension.
            Assert.All(global.Tasks, t => Assert.Equal("acad", t.TaskFileName));
            var diff = SeamlessTasks.GetDiff(global, local);
            // Only the update's tasks whose ID the local list lacks remain.
            Assert.Equal("2026.1.CUI", Assert.Single(diff.Tasks).ID);
            // With no local list, GetDiff returns the same global object, not a copy.
            Assert.Same(global, SeamlessTasks.GetDiff(global, null));
            // A task file without tasks reads as an empty list: every task of the update is new.
            Assert.Equal(2, SeamlessTasks.GetDiff(global, SeamlessTasks.Parse(TaskFile(folder, "empty.task"))).Tasks.Length);
        }
    }
}
