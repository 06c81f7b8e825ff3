using System.IO;
using Xunit;

namespace Autodesk.AutoCAD.AcSeamless.Tests
{
    public class CuiValidatorTests
    {
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        [Fact]
        public void RibbonValidatorReportsDuplicatedIdsAndUserModifiedElements()
        {
            var broken = CuiFiles.Update.Replace("UID=\"B_NEW\"", "UID=\"B_ARC\"").Replace("<Revision UpdateVersion=\"1\" />\n      <RibbonRow UID=\"R_NEW\">", "<Revision UpdateVersion=\"1\" UserVersion=\"2\" />\n      <RibbonRow UID=\"R_NEW\">");

            var report = new RibbonValidator(CuiFiles.Write(folder, "broken.cuix", broken)).ValidateCUIX();

            Assert.Contains("B_ARC is a duplicated ElementID", report);
            Assert.Contains("P_NEW is marked as user modified", report);
            Assert.DoesNotContain("No Error", report);
            var clean = new RibbonValidator(CuiFiles.Write(folder, "clean.cuix", CuiFiles.Update)).ValidateCUIX();
            Assert.StartsWith("No Error", clean);
            Assert.Contains("UpdateVersion 1 - 8 Elements", clean);
            Assert.Equal("CUI load Failed.", new RibbonValidator(Path.Combine(folder, "missing.cuix")).ValidateCUIX());
        }

        [Fact]
        public void CuixValidatorReportsUserModifiedWorkspaces()
        {
            var modified = CuiFiles.Update.Replace("Name=\"Drafting\"><Revision UpdateVersion=\"1\" />", "Name=\"Drafting\"><Revision UpdateVersion=\"1\" UserVersion=\"1\" />");

            Assert.Contains("WS_DRAFT is marked as user modified", new CUIXValidator(CuiFiles.Write(folder, "user.cuix", modified)).ValidateCUIX());
            Assert.Equal("No Error", new CUIXValidator(CuiFiles.Write(folder, "clean.cuix", CuiFiles.Update)).ValidateCUIX().Trim());
        }
    }
}
