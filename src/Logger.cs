/*
 * Collects diagnostic messages in an optional shared StringBuilder and writes them to a file on
 * request. Each line is prefixed with one tab per indent level. While StringBuilderInst is null,
 * logging calls record nothing, so it must be assigned before the work whose log DumpLog should
 * hold.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Autodesk.AutoCAD.AcSeamless
{
    internal static class Logger
    {
        /// <summary>
        /// Shared by every caller. When it is null, DumpLog writes a fixed placeholder message
        /// instead of a history.
        /// </summary>
        public static StringBuilder StringBuilderInst { get; set; }

        public static class Level { public const int Always = 0, Info = 1, Verbose = 2, Debug = 3; }

        /// <summary>
        /// The level argument is ignored, so every such message is indented at Debug depth, which
        /// is three tabs.
        /// </summary>
        public static void Log(Autodesk.AutoCAD.Internal.LogLevel level, string s) => Log(Level.Debug, s);

        public static void Log(int indentLevel, string s)
        {
            if (StringBuilderInst == null)
            {
                var lv = Debug.IndentLevel;
                Debug.IndentLevel = indentLevel;
                Debug.IndentLevel = lv;
                return;
            }
            StringBuilderInst.AppendLine(new string('\t', indentLevel) + s);
        }

        public static void Log(int indentLevel, string format, params object[] args)
        {
            if (StringBuilderInst == null)
            {
                var lv = Debug.IndentLevel;
                Debug.IndentLevel = indentLevel;
                Debug.IndentLevel = lv;
                return;
            }
            StringBuilderInst.AppendLine(new string('\t', indentLevel) + string.Format(format, args));
        }

        public static void LogAndAssert(int indentLevel, string s)
        {
            Log(indentLevel, s);
        }

        public static void DumpLog(string filePath)
        {
            try
            {
                // With a null path, the log goes to the temp folder under a name stamped with the
                // current tick count. Any I/O error is swallowed.
                var tgtPath = filePath ?? Path.Combine(Path.GetTempPath(), $"SeamlessMerge_{System.DateTime.Now.Ticks}.log");
                File.WriteAllText(tgtPath, StringBuilderInst == null ? "No log history - Can mean no merge occurred." : StringBuilderInst.ToString());
            }
            catch (System.Exception)
            {
            }
        }
    }
}
