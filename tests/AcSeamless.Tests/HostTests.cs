/*
 * Tests the plug-in's startup on temporary copies of the sample session: the upgrade merge,
 * rollback, a vertical product, revision state when registry data is missing, and registry key
 * parsing. Session copies the sample, edits settings.json and registry.reg as text, and opens it
 * with Host.Open. Start then runs Initialize up to the expected FileNotFoundException. Later
 * checks use relative paths such as support/acad.cuix, which resolve against the current
 * directory, and read the revision values from UpdateKey.
 */
using System;
using System.IO;
using System.Linq;
using Acad;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.Runtime;
using Xunit;

namespace Autodesk.AutoCAD.AcSeamless.Tests
{
    // The plug-in started on a copy of the sample session (an upgrade from level 0 to 1), set up as the host program sets it up.
    public class HostTests
    {
        public const string UpdateKey = @"Software\Autodesk\AutoCAD\R25.1\Update\ACAD-9101";
        public const string ProductKey = @"Software\Autodesk\AutoCAD\R25.1\ACAD-9101";

        /// <summary>
        /// Both edits map the file's text to new text; null leaves that file unchanged.
        /// </summary>
        internal static string Session(Func<string, string> settings = null, Func<string, string> registry = null)
        {
            var session = Directory.CreateTempSubdirectory().FullName;
            Host.CopyFolder(CuiFiles.Sample, session);
            Edit(Path.Combine(session, "settings.json"), settings);
            Edit(Path.Combine(session, "registry.reg"), registry);
            Host.Open(session);
            return session;
        }

        internal static void Edit(string file, Func<string, string> edit)
        {
            // With a null edit, the file is written back as it was read.
            File.WriteAllText(file, (edit ?? (s => s))(File.ReadAllText(file)));
        }

        // Initialize ends where the highlights start: Highlight needs WPF, which does not run here.
        internal static void Start()
        {
            // GetBaseException unwraps to the innermost exception; any other exception, or none at
            // all, fails the calling test.
            Assert.IsType<FileNotFoundException>(Record.Exception(() => new AcSeamless().Initialize()).GetBaseException());
        }

        private static string Value(string name) => (string)Registry.CurrentUser.OpenSubKey(UpdateKey).GetValue(name);

        /// <summary>
        /// Each entry is a path joined with its contents, in path order, so equal arrays mean the
        /// same files with the same contents.
        /// </summary>
        private static string[] Snapshot(string session) => Directory.GetFiles(session, "*", SearchOption.AllDirectories).Order().Select(f => f + File.ReadAllText(f)).ToArray();

        [Fact]
        public void UpgradeMergesTheUpdateOnceAndRecordsTheLevel()
        {
            var session = Session();
            Start();

            Assert.NotNull(new CustomizationSection("support/acad.cuix").MenuGroup.RibbonRoot.RibbonPanelSources["P_NEW"]);
            // The first backup holds the user's CUIX from before the merge.
            Assert.Equal(CuiFiles.User, File.ReadAllText("support/acad_bak1.cuix"));
            // The first line is skipped; the update's CMP alias is appended after the user's
            // aliases.
            Assert.Equal(new[] { "A,       *ARC", "L,       *LINE", "C,       *COPY", "CMP,     *COMPARE" }, File.ReadAllLines("support/acad.pgp").Skip(1));
            Assert.Equal(new[] { "2026.1.CUI", "2026.1.PGP" }, SeamlessTasks.Parse("acad.task").Tasks.Select(t => t.ID));
            Assert.Equal("0", Value("PreviousRevision"));
            Assert.Equal("1", Value("CurrentRevision"));

            // A second start on the merged session must leave every file as it was.
            Host.Close(session);
            var merged = Snapshot(session);
            Host.Open(session);
            Start();
            Host.Close(session);
            Assert.Equal(merged, Snapshot(session));
        }

        [Fact]
        public void RollbackTakesTheUpdateOutOfTheCuixAndTheTaskFile()
        {
            var session = Session();
            Start();
            Host.Close(session);
            // Lowering the update level to 0 makes the next start roll back level 1.
            Edit("settings.json", s => s.Replace("\"update\": 1", "\"update\": 0"));
            Host.Open(session);

            Start();

            var cui = new CustomizationSection("support/acad.cuix");
            var panels = cui.MenuGroup.RibbonRoot.RibbonPanelSources;
            Assert.Null(panels["P_NEW"]);
            Assert.Null(panels["P_DRAW"].Items["R_DRAW2"]);
            var tab = (WSRibbonTabSourceReference)cui.getWorkspace("Drafting").WorkspaceRibbonRoot.WorkspaceTabs[0];
            Assert.Equal(new[] { "WSP_DRAW" }, tab.Panels.Cast<WSRibbonPanelSourceReference>().Select(p => p.ElementID));
            // The local task file is deleted, not emptied.
            Assert.False(File.Exists("acad.task"));
            // The two revision values swap: previous 1, current 0.
            Assert.Equal("1", Value("PreviousRevision"));
            Assert.Equal("0", Value("CurrentRevision"));
        }

        [Fact]
        public void VerticalProductRunsItsOwnTasksWhenTheBaseProductIsNotInstalled()
        {
            // The session's product id becomes ACAD-9104 under product ARCH, so the base product
            // ACAD-9101 is not in it.
            var session = Session(s => s.Replace("ACAD-9101", "ACAD-9104").Replace("\"Product\": \"ACAD\"", "\"Product\": \"ARCH\""), r => r.Replace("ACAD-9101", "ACAD-9104"));
            File.Copy(Path.Combine(session, "Update", "acad.task"), Path.Combine(session, "Update", "arch.task"));
            File.Copy(Path.Combine(session, "Update", "en-US", "Support", "acad.cuix"), Path.Combine(session, "Update", "en-US", "Support", "arch.cuix"));
            Host.Open(session);

            Start();

            // The tasks are recorded in the vertical product's own task file, while the merge
            // still goes into support/acad.cuix.
            Assert.Equal(new[] { "2026.1.CUI", "2026.1.PGP" }, SeamlessTasks.Parse("arch.task").Tasks.Select(t => t.ID));
            Assert.NotNull(new CustomizationSection("support/acad.cuix").MenuGroup.RibbonRoot.RibbonPanelSources["P_NEW"]);
        }

        [Theory]
        [InlineData(1, false, 1u, 1u, true, false)] // first run: the installed level is the user's
        [InlineData(5, true, 1u, 1u, false, false)] // secondary install: no merge
        [InlineData(5, false, 0u, 1u, true, true)] // no state after the first run: an upgrade from level 0
        public void UpdatesWithoutRegistryState(int sessions, bool secondary, uint previous, uint current, bool doMerge, bool firstUpdate)
        {
            // The Substring uses an index found in the original text. This only works because the
            // x8 format keeps the dword eight digits long, so for example 1 becomes 00000001 and
            // the length is unchanged. Everything from the update key's section onward is cut, so
            // no revision state is left.
            Session(s => s.Replace("\"SecondaryInstall\": false", $"\"SecondaryInstall\": {secondary.ToString().ToLowerInvariant()}"),
                r => r.Replace("dword:00000005", $"dword:{sessions:x8}").Substring(0, r.IndexOf("[HKEY_CURRENT_USER\\" + UpdateKey, StringComparison.Ordinal)));

            var updates = new Updates();

            var state = updates.ProductUpdateStates[ProductKey];
            // The four values are compared as one tuple, so a failure shows all of them together.
            Assert.Equal((previous, current, doMerge, firstUpdate), (state.UpdatesPrevRevValue.Value, state.UpdatesCurrRevValue.Value, state.DoMerge, updates.IsFirstUpdate));
            // CurrentRevision is written to the registry even though it was missing at the start.
            Assert.Equal(current.ToString(), Value("CurrentRevision"));
        }

        [Fact]
        public void ProductRegistryKeyParts()
        {
            Session();
            // A key with a ":409" suffix splits into root, product id, short name and language;
            // the AutoCAD product id comes out as ACAD-9101.
            var parts = Utils.SplitProductRegistryKey(@"Software\Autodesk\AutoCAD\R25.1\ACAD-9102:409").Value;
            Assert.Equal((@"Software\Autodesk\AutoCAD\R25.1", "ACAD-9102", "ACAD", "409", "ACAD-9101"), (parts.Root, parts.ProdID, parts.ProdShortName, parts.Lang, parts.AutoCADProdID));
            // Without a suffix the language is an empty string, not null.
            Assert.Equal("", Utils.SplitProductRegistryKey(ProductKey).Value.Lang);
            // With no argument, the session's own product key is split.
            Assert.Equal("ACAD-9101", Utils.SplitProductRegistryKey().Value.ProdID);
            // A bare product id with no root path gives null.
            Assert.Null(Utils.SplitProductRegistryKey("ACAD-9101"));
        }
    }
}
