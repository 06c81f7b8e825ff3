// Stand-in for AutoCAD's internal services (Autodesk.AutoCAD.Internal) and its support-file migrators
// (Autodesk.AutoCAD.CustomMigrator): the installed products as the host's session gives them, the
// user data cache and language folders, a telemetry service that never runs, and the LIN, PGP and
// PAT merges, which keep the user's definitions and add the new file's others.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.AutoCAD.Internal
{
    public enum LogLevel
    {
        kInfo,
        kWarning,
    }

    public class ProductInfo
    {
        public string name;
        public uint? update;
        public string productRootKey;
        public string highlightsFile;
    }

    public class ServicePackInfo
    {
        public static List<ProductInfo> Installed { get; set; } = new List<ProductInfo>();

        public List<ProductInfo> getProductInfo() => Installed;
    }

    // Customer Involvement Program: a telemetry service, not operational here.
    public class CipUtils
    {
        private static readonly CipUtils instance = new CipUtils();

        public static CipUtils Instance() => instance;

        public bool IsOperational() => false;

        public string getMacroString(string name) => name;

        public void WaypointReachedWithAttributes(string waypoint, string state, Dictionary<string, string> attributes)
        {
        }
    }
}

namespace Autodesk.AutoCAD.CustomMigrator
{
    public static class MigUtil
    {
        public static string UserDataCacheFolder { get; set; }

        public static string GetUserDataCacheFolder(string machineRegistryProductRootKey) => UserDataCacheFolder;

        public static string GetProductLanguageFolder() => new CultureInfo(SystemObjects.DynamicLinker.ProductLcid).Name;
    }

    public abstract class FileMigrator : IDisposable
    {
        // The merge holds no file between calls: nothing to release.
        public void Dispose()
        {
        }

        // Merges by definition name: the user's file stays as it is and the new file's other definitions
        // are added; the result is written to newFile.
        public List<string> MigrateFile(string userFile, string newFile)
        {
            var lines = File.ReadAllLines(userFile).ToList();
            var names = Definitions(lines).Select(d => d.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var messages = new List<string>();
            foreach (var (name, definition) in Definitions(File.ReadAllLines(newFile)).Where(d => names.Add(d.Name)))
            {
                lines.AddRange(definition);
                messages.Add($"{name} added.");
            }
            File.WriteAllLines(newFile, lines);
            return messages;
        }

        // The name of the definition that the line starts, or null.
        protected abstract string DefinitionName(string line);

        protected virtual bool ContinuesDefinition(string line) => line.Length > 0 && !line.StartsWith(';');

        private IEnumerable<(string Name, List<string> Lines)> Definitions(IEnumerable<string> lines)
        {
            (string Name, List<string> Lines) current = (null, null);
            foreach (var line in lines)
            {
                var name = DefinitionName(line.Trim());
                if (name != null)
                {
                    if (current.Name != null)
                    {
                        yield return current;
                    }
                    current = (name, new List<string> { line });
                }
                else if (current.Name != null && ContinuesDefinition(line.Trim()))
                {
                    current.Lines.Add(line);
                }
            }
            if (current.Name != null)
            {
                yield return current;
            }
        }
    }

    // Linetypes: "*NAME,description" and the pattern lines below it.
    public class LINFileMigrator : FileMigrator
    {
        protected override string DefinitionName(string line) => line.StartsWith('*') ? line.Substring(1).Split(',')[0].Trim() : null;
    }

    // Hatch patterns: "*NAME, description" and the line families below it.
    public class PATFileMigrator : LINFileMigrator
    {
    }

    // Command aliases: "ALIAS, *COMMAND", one a line.
    public class PGPFileMigrator : FileMigrator
    {
        protected override string DefinitionName(string line) => line.StartsWith(';') || !line.Contains(',') ? null : line.Split(',')[0].Trim();

        protected override bool ContinuesDefinition(string line) => false;
    }
}
