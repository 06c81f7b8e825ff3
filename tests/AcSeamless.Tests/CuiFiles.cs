using System;
using System.IO;

namespace Autodesk.AutoCAD.AcSeamless.Tests
{
    // The sample session's CUIX files: the user's, and the update at UpdateVersion 1 that adds a button
    // row to the Draw panel, a new panel and its tab and workspace references.
    internal static class CuiFiles
    {
        public static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "sample");
        /// <summary>
        /// Read once, when the class is first used. Each test writes its own copy of this text, so
        /// the files in the sample folder never change.
        /// </summary>
        public static readonly string User = File.ReadAllText(Path.Combine(Sample, "support", "acad.cuix"));
        public static readonly string Update = File.ReadAllText(Path.Combine(Sample, "Update", "en-US", "Support", "acad.cuix"));

        /// <summary>
        /// Overwrites any file already at the path and returns the full path.
        /// </summary>
        public static string Write(string folder, string name, string content)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            return path;
        }
    }
}
