using System.IO;

namespace AcSeamless.Tests
{
    // Stand-in CUIX files: a user's, and an update at UpdateVersion 1 that adds a button row to the Draw
    // panel, a new panel and its tab and workspace references.
    internal static class CuiFiles
    {
        public const string User = """
            <MenuGroup Name="ACAD">
              <RibbonRoot>
                <RibbonPanelSource UID="P_DRAW" Text="Draw"><Revision />
                  <RibbonRow UID="R_DRAW1"><Revision />
                    <RibbonCommandButton UID="B_LINE" Text="Line"><Revision /></RibbonCommandButton>
                  </RibbonRow>
                </RibbonPanelSource>
                <RibbonPanelSource UID="P_MINE" Text="Mine"><Revision UserVersion="1" />
                  <RibbonRow UID="R_MINE"><Revision UserVersion="1" /></RibbonRow>
                </RibbonPanelSource>
                <RibbonTabSource UID="T_HOME" Text="Home"><Revision />
                  <RibbonPanelSourceReference UID="PR_DRAW" PanelId="P_DRAW"><Revision /></RibbonPanelSourceReference>
                </RibbonTabSource>
              </RibbonRoot>
              <Workspace UID="WS_DRAFT" Name="Drafting"><Revision />
                <WSRibbonRoot UID="WSR_DRAFT"><Revision />
                  <WSRibbonTabSourceReference UID="WST_HOME" TabId="T_HOME" Show="True"><Revision />
                    <WSRibbonPanelSourceReference UID="WSP_DRAW" PanelId="P_DRAW" Show="True"><Revision /></WSRibbonPanelSourceReference>
                  </WSRibbonTabSourceReference>
                </WSRibbonRoot>
              </Workspace>
            </MenuGroup>
            """;

        public const string Update = """
            <MenuGroup Name="ACAD">
              <RibbonRoot>
                <RibbonPanelSource UID="P_DRAW" Text="Draw"><Revision UpdateVersion="1" />
                  <RibbonRow UID="R_DRAW1"><Revision />
                    <RibbonCommandButton UID="B_LINE" Text="Line"><Revision /></RibbonCommandButton>
                  </RibbonRow>
                  <RibbonRow UID="R_DRAW2"><Revision UpdateVersion="1" />
                    <RibbonCommandButton UID="B_ARC" Text="Arc"><Revision UpdateVersion="1" /></RibbonCommandButton>
                  </RibbonRow>
                </RibbonPanelSource>
                <RibbonPanelSource UID="P_NEW" Text="Compare"><Revision UpdateVersion="1" />
                  <RibbonRow UID="R_NEW"><Revision UpdateVersion="1" />
                    <RibbonCommandButton UID="B_NEW" Text="Compare" ButtonStyle="LargeWithText"><Revision UpdateVersion="1" /></RibbonCommandButton>
                  </RibbonRow>
                </RibbonPanelSource>
                <RibbonTabSource UID="T_HOME" Text="Home"><Revision UpdateVersion="1" />
                  <RibbonPanelSourceReference UID="PR_DRAW" PanelId="P_DRAW"><Revision /></RibbonPanelSourceReference>
                  <RibbonPanelSourceReference UID="PR_NEW" PanelId="P_NEW"><Revision UpdateVersion="1" /></RibbonPanelSourceReference>
                </RibbonTabSource>
              </RibbonRoot>
              <Workspace UID="WS_DRAFT" Name="Drafting"><Revision UpdateVersion="1" />
                <WSRibbonRoot UID="WSR_DRAFT"><Revision UpdateVersion="1" />
                  <WSRibbonTabSourceReference UID="WST_HOME" TabId="T_HOME" Show="True"><Revision UpdateVersion="1" />
                    <WSRibbonPanelSourceReference UID="WSP_DRAW" PanelId="P_DRAW" Show="True"><Revision /></WSRibbonPanelSourceReference>
                    <WSRibbonPanelSourceReference UID="WSP_NEW" PanelId="P_NEW" Show="True"><Revision UpdateVersion="1" /></WSRibbonPanelSourceReference>
                  </WSRibbonTabSourceReference>
                </WSRibbonRoot>
              </Workspace>
            </MenuGroup>
            """;

        public static string Write(string folder, string name, string content)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            return path;
        }
    }
}
