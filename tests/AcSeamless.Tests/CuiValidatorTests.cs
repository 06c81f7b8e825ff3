/*
 * Tests RibbonValidator and CUIXValidator, which take a CUIX path and return a text report. Each
 * test writes changed copies of the sample update into a per-instance temporary folder and looks
 * for message fragments in the report. The changes are plain string replacements, so they depend
 * on the exact text and indentation of the sample file.
 */
using System.IO;
using Xunit;

namespace Autodesk.AutoCAD.AcSeamless.Tests
{
    public class CuiValidatorTests
    {
        /// <summary>
        /// The initializer runs for each test instance, so each test writes into its own folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        [Fact]
        public void RibbonValidatorReportsDuplicatedIdsAndUserModifiedElements()
        {
            // Two faults: B_NEW is renamed so that B_ARC occurs twice, and the panel whose
            // revision comes just before row R_NEW, P_NEW, gets UserVersion 2.
            var broken = CuiFiles.Update.Replace("UID=\"B_NEW\"", "UID=\"B_ARC\"").Replace("<Revision UpdateVersion=\"1\" />\n      <RibbonRow UID=\"R_NEW\">", "<Revision UpdateVersion=\"1\" UserVersion=\"2\" />\n      <RibbonRow UID=\"R_NEW\">");

            var report = new RibbonValidator(CuiFiles.Write(folder, "broken.cuix", broken)).ValidateCUIX();

            Assert.Contains("B_ARC is a duplicated ElementID", report);
            Assert.Contains("P_NEW is marked as user modified", report);
            // "No Error" must be absent from a report that lists faults.
            Assert.DoesNotContain("No Error", report);
            var clean = new RibbonValidator(CuiFiles.Write(folder, "clean.cuix", CuiFiles.Update)).ValidateCUIX();
            Assert.StartsWith("No Error", clean);
            // A clean report begins with "No Error" and then counts elements per UpdateVersion;
            // for the sample file that is 8 at version 1.
            Assert.Contains("UpdateVersion 1 - 8 Elements", clean);
            // A path that does not exist gives exactly this text rather than an exception.
            Assert.Equal("CUI load Failed.", new RibbonValidator(Path.Combine(folder, "missing.cuix")).ValidateCUIX());
        }

        [Fact]
        public void RibbonValidatorChecksRowLayoutsWithItemsWithoutRevision()
        {
            // R_DRAW2 gets separator SEP followed by B_OLD, which has no revision. R_DRAW3 puts
            // RP5 right after the unversioned RP0, and RP3 after separator SEP3. R_DRAW4 has no
            // revision but holds RP4 at version 1. R_SLIDE comes after a panel break and mixes B_S
            // with B_NOREV, which has no revision.
            var rows = CuiFiles.Update.Replace("<RibbonCommandButton UID=\"B_ARC\" Text=\"Arc\"><Revision UpdateVersion=\"1\" /></RibbonCommandButton>\n      </RibbonRow>", """
                <RibbonCommandButton UID="B_ARC" Text="Arc"><Revision UpdateVersion="1" /></RibbonCommandButton>
                <RibbonSeparator UID="SEP"><Revision UpdateVersion="1" /></RibbonSeparator><RibbonCommandButton UID="B_OLD" Text="Old" /></RibbonRow>
                <RibbonRow UID="R_DRAW3"><Revision UpdateVersion="1" /><RibbonRowPanel UID="RP0"><Revision /></RibbonRowPanel>
                  <RibbonRowPanel UID="RP5"><Revision UpdateVersion="1" /><RibbonRow UID="R_IN5"><Revision UpdateVersion="1" /></RibbonRow></RibbonRowPanel><RibbonSeparator UID="SEP3"><Revision UpdateVersion="1" /></RibbonSeparator>
                  <RibbonRowPanel UID="RP3"><Revision UpdateVersion="1" /><RibbonRow UID="R_IN3"><Revision UpdateVersion="1" /></RibbonRow></RibbonRowPanel></RibbonRow>
                <RibbonRow UID="R_DRAW4">
                  <RibbonRowPanel UID="RP4"><Revision UpdateVersion="1" /><RibbonRow UID="R_IN4"><Revision UpdateVersion="1" /></RibbonRow></RibbonRowPanel></RibbonRow>
                <RibbonPanelBreak UID="PB"><Revision /></RibbonPanelBreak>
                <RibbonRow UID="R_SLIDE"><Revision UpdateVersion="1" /><RibbonCommandButton UID="B_S" Text="S"><Revision UpdateVersion="1" /></RibbonCommandButton><RibbonCommandButton UID="B_NOREV" Text="N" /></RibbonRow>
                """);

            var report = new RibbonValidator(CuiFiles.Write(folder, "rows.cuix", rows)).ValidateCUIX();

            Assert.Contains("SEP needs to be delivered at the end of the row before other update elements.", report);
            Assert.Contains("RP5 needs to be delivered after a RibbonSeparator", report);
            // RP3 follows SEP3, so no separator message is expected for it.
            Assert.DoesNotContain("RP3 needs to be delivered after", report);
            Assert.Contains("RP4's Parent must share the same or larger Revision.", report);
            Assert.Contains("R_SLIDE: New RibbonItems must be added to a new row.", report);
        }

        [Fact]
        public void CuixValidatorReportsUserModifiedWorkspaces()
        {
            // Marks the Drafting workspace as changed by the user.
            var modified = CuiFiles.Update.Replace("Name=\"Drafting\"><Revision UpdateVersion=\"1\" />", "Name=\"Drafting\"><Revision UpdateVersion=\"1\" UserVersion=\"1\" />");

            Assert.Contains("WS_DRAFT is marked as user modified", new CUIXValidator(CuiFiles.Write(folder, "user.cuix", modified)).ValidateCUIX());
            // For a clean file, this validator's report is only "No Error" once trimmed.
            Assert.Equal("No Error", new CUIXValidator(CuiFiles.Write(folder, "clean.cuix", CuiFiles.Update)).ValidateCUIX().Trim());
            var unreadable = CuiFiles.Update.Replace("ButtonStyle=\"LargeWithText\"", "ButtonStyle=\"Huge\"");
            // An unknown enum value stops the load; the report names the element and attribute,
            // followed by the .NET enum parse message.
            Assert.Equal("RibbonCommandButton ButtonStyle=\"Huge\": Requested value 'Huge' was not found.", new CUIXValidator(CuiFiles.Write(folder, "unreadable.cuix", unreadable)).ValidateCUIX().Trim());
        }
    }
}
