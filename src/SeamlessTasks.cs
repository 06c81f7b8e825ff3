/*
 * Describes update tasks that are read from and written to XML task files, and runs them to merge
 * updated content into a user's customization and support files. SeamlessTasks is the XML root:
 * Parse loads a file and stamps each task with the file's base name, Write replaces a file,
 * Compare tests two sets for identical serialization, and GetDiff picks the tasks in one set whose
 * IDs are absent from the other. Concrete task types are registered through XmlInclude so the
 * serializer can read the polymorphic elements. CUIMergeTask merges ribbon and workspace content
 * between CUIX files, while the FileMergeTask subclasses run a file migrator over LIN, PGP or PAT
 * files through a temporary copy.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Linq;
using Autodesk.AutoCAD.CustomMigrator;
using Autodesk.AutoCAD.ApplicationServices;
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Customization;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.Internal;
using System.Text.Json;
using Autodesk.AutoCAD.AcSeamless.NativeMethods;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.Design;
using Microsoft.Win32;
using Autodesk.AutoCAD.AcSeamless;
using System.Xml.Schema;

namespace Autodesk.AutoCAD.AcSeamless
{
    [Serializable]
    public class SeamlessTasks
    {
        /// <summary>
        /// Each task is serialized as a SeamlessTask element directly under the root, with no
        /// wrapping array element.
        /// </summary>
        [XmlElement(ElementName = "SeamlessTask")]
        public SeamlessTask[] Tasks { get; set; }

        public static SeamlessTasks Parse(string filePath)
        {
            // A missing file, or XML the serializer rejects with InvalidOperationException, yields
            // null rather than an exception; other I/O errors still propagate to the caller.
            if (File.Exists(filePath))
            {
                try
                {
                    using (FileStream fs = File.OpenRead(filePath))
                    {
                        XmlSerializer xs = new XmlSerializer(typeof(SeamlessTasks));
                        var result = xs.Deserialize(fs) as SeamlessTasks;
                        // If Tasks came back null it is replaced by an empty array, so callers can
                        // iterate the result without a null check.
                        foreach (var r in result.Tasks ??= new SeamlessTask[0])
                        {
                            // TaskFileName is not stored in XML, so it is recovered from the path;
                            // for example C:\x\ACAD.task gives ACAD.
                            r.TaskFileName = Path.GetFileNameWithoutExtension(filePath);
                        }
                        return result;
                    }
                }
                catch (InvalidOperationException) { }
            }

            return null;
        }


        public static bool Write(SeamlessTasks tasks, string filePath)
        {
            // The old file is deleted first because OpenWrite does not truncate; writing a shorter
            // document over a longer one would otherwise leave trailing bytes.
            if (File.Exists(filePath)) File.Delete(filePath);
            try {
                using (FileStream fs = File.OpenWrite(filePath))
                {
                    XmlSerializer xs = new XmlSerializer(typeof(SeamlessTasks));
                    xs.Serialize(fs, tasks);
                }
                return true;
            } catch (Exception) {
                // Any failure, including a serialization error, is reported only as false.
                return false;
            }
        }

        public static bool Compare(SeamlessTasks a, SeamlessTasks b)
        {
            XmlSerializer xs = new XmlSerializer(typeof(SeamlessTasks));
            using (MemoryStream aStream = new MemoryStream())
            using (MemoryStream bStream = new MemoryStream())
            {
                // Both sets go through the same serializer, so equality means identical XML, which
                // depends on task order and every serialized property, not just IDs.
                xs.Serialize(aStream, a);
                xs.Serialize(bStream, b);
                // Serialization leaves both streams at their end; they are rewound so the
                // comparison reads from the start.
                aStream.Position = 0;
                bStream.Position = 0;
                return Utils.IsStreamIdentical(aStream, bStream);
            }
        }

        /// <summary>
        /// Identity for set operations is the ID alone; two tasks with the same ID but different
        /// files or versions count as equal.
        /// </summary>
        private class SeamlessTaskComparer : IEqualityComparer<SeamlessTask>
        {
            public bool Equals(SeamlessTask x, SeamlessTask y)
            {
                return x.ID.Equals(y.ID);
            }

            public int GetHashCode(SeamlessTask obj)
            {
                return obj.ID.GetHashCode();
            }
        }

        public static SeamlessTasks GetDiff(SeamlessTasks globalT, SeamlessTasks localT)
        {
            // Without a local set every global task counts as new, and the global set is returned
            // as it is.
            if (localT == null) return globalT;
            // Except keeps global tasks whose ID is not in the local set and also collapses
            // duplicate IDs within the global set; for example global IDs A, B, C and local B give
            // A, C sorted by ID.
            return new SeamlessTasks()
            {
                Tasks = globalT.Tasks.Except(localT.Tasks, new SeamlessTaskComparer()).OrderBy(x => x.ID).ToArray()
            };
        }
    }

    [Serializable]
    [XmlInclude(typeof(CUIMergeTask))]
    [XmlInclude(typeof(FileMergeTask))]
    public abstract class SeamlessTask : IComparable<SeamlessTask>
    {
        public string ID { get; set; }
        public SeamlessTask[] Dependency { get; set; }

        /// <summary>
        /// Set by Parse from the task file name and used to locate the matching main update CUIX.
        /// </summary>
        [XmlIgnore()]
        public string TaskFileName { get; set; } = "";

        public string SourceFile{ get; set; }

        public string TargetFile { get; set; }

        /// <summary>
        /// Orders tasks by ordinal comparison of their IDs, so case differences affect the order.
        /// </summary>
        public int CompareTo(SeamlessTask b)
        {
            return String.CompareOrdinal(this.ID, b.ID);
        }

        /// <summary>
        /// The base implementation does nothing and reports success; settings carries whatever the
        /// caller passes, and Updater passes the task file name.
        /// </summary>
        public virtual bool Run(object settings)
        {
            return true;
        }
        /// <summary>
        /// Revision the task belongs to; it names backup files and is matched when tasks are
        /// removed on rollback.
        /// </summary>
        public int UpdateVersion { get; set; }
        /// <summary>
        /// The lock is per instance, so it only serializes BackupFile calls on the same task
        /// object.
        /// </summary>
        private object lockObj = new object();

        protected void BackupFile(string filePath)
        {
            lock (lockObj)
            {
                if (File.Exists(filePath))
                {
                    string backupFile = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + "_bak" + UpdateVersion.ToString() + Path.GetExtension(filePath));
                    // An existing backup for this version is kept, so repeated runs preserve the
                    // file as it was before the first merge of that version.
                    if (!File.Exists(backupFile))
                    {
                        File.Copy(filePath, backupFile, true);
                    }
                }
            }
        }
    }

    [Serializable]
    [XmlInclude(typeof(LINMergeTask))]
    [XmlInclude(typeof(PGPMergeTask))]
    [XmlInclude(typeof(PATMergeTask))]
    public abstract class FileMergeTask : SeamlessTask
    {
        /// <summary>
        /// The temp copy of srcFile is passed to MigrateFile together with dstFile, then copied
        /// over dstFile and deleted, so dstFile is written only by a plain copy.
        /// </summary>
        private void RunHelper(FileMigrator migrator, string srcFile, string dstFile)
        {
            //When merging on the same file, we get a sharing violation.
            //It turns out the Migrator takes a long time to free the file even when Dispose is called.
            //This problem only happens when srcFile and dstFile is the same. We completely avoid it by using a temp file.
            //Its not a lot of performance difference either. 
            string migratedFile = Path.Combine(Path.GetTempPath(), "tmp" + Path.GetExtension(srcFile));
            if (File.Exists(migratedFile))
            {
                // A leftover read-only temp file would make the overwrite below fail, so its
                // attributes are reset first.
                File.SetAttributes(migratedFile, FileAttributes.Normal);
            }
            File.Copy(srcFile, migratedFile, true);
            // The copy carries srcFile's attributes; clearing them lets the migrator write to it.
            File.SetAttributes(migratedFile, FileAttributes.Normal);
            var logMessage = migrator.MigrateFile(dstFile, migratedFile);
            foreach (string msg in logMessage)
            {
                Logger.Log(Logger.Level.Debug, msg);
            }
            // dstFile's attributes are saved, cleared for the overwrite and put back, so a
            // read-only destination stays read-only; a missing dstFile throws here and the caller
            // reports failure.
            var attrStore = File.GetAttributes(dstFile);
            File.SetAttributes(dstFile, FileAttributes.Normal);
            File.Copy(migratedFile, dstFile, true);
            File.SetAttributes(dstFile, attrStore);
            File.Delete(migratedFile);
        }

        /// <summary>
        /// With no explicit SourceFile and TargetFile, each file matching ext in the cached support
        /// folder for the current language is merged into the same-named file in the user support
        /// folder; otherwise the one configured pair is merged.
        /// </summary>
        public virtual bool Run(FileMigrator migrator, String ext)
        {
            Logger.Log(Logger.Level.Info, String.Format("[Seamless] Merging {0}...", ext.ToUpper()));
            if (String.IsNullOrEmpty(SourceFile) || String.IsNullOrEmpty(TargetFile))
            {
                // ext is a search pattern such as *.lin; the first exception returns false and
                // leaves the remaining files unmerged.
                foreach (string inputFile in Directory.GetFiles(Path.Combine(Utils.GetUserDataCacheFolder(), Utils.GetLanguageFolder(), "Support"), ext))
                {
                    try
                    {
                        Logger.Log(Logger.Level.Verbose, "{0}...", inputFile);
                        string srcFileName = Path.GetFileName(inputFile);
                        string dstFile = Path.Combine(Utils.GetUserSupportFolder(), srcFileName);
                        RunHelper(migrator, inputFile, dstFile);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(Logger.Level.Info, ex.Message);
                        return false;
                    }
                }
            }
            else
            {
                Logger.Log(Logger.Level.Verbose, "{0}...", SourceFile);
                try
                {
                    string src = SourceFile;
                    string dst = TargetFile;
                    // A configured source that does not exist falls back to the file of the same
                    // name in the cached support folder; if neither exists the task fails without
                    // merging.
                    if (!File.Exists(SourceFile))
                    {
                        src = Path.Combine(Utils.GetUserDataCacheFolder(), Utils.GetLanguageFolder(), "Support", Path.GetFileName(SourceFile));
                        if (!File.Exists(src))
                        {
                            return false;
                        }
                    }

                    // The target falls back the same way, to the same-named file in the user
                    // support folder.
                    if (!File.Exists(TargetFile))
                    {
                        dst = Path.Combine(Utils.GetUserSupportFolder(), Path.GetFileName(TargetFile));
                        if (!File.Exists(dst))
                        {
                            return false;
                        }
                    }
                    RunHelper(migrator, src, dst);
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.Level.Info, ex.Message);
                    return false;
                }
            }

            return true;
        }
    }

    [Serializable]
    public class CUIMergeTask : SeamlessTask
    {
        public enum CUIXMergeBehavior
        {
            Default = 0
            //Merge based on the results of which profiles we detect are available to the users (current and any non-current in active new_3dpart_wsprofiles folder) (what we do now)
            ,
            ProductNameOnly = 1
            //The merge will only include files (cui, or cuix) with the same name as the product (what we did in 2020 and AP2)
            ,
            ProductRoamableOnly = 2
            //This will only include updates for files with the same name as the product AND only for files that were installed in the roamable folder($(Prefix:ROAMABLEROOTPREFIX) string in the setup xml) (Design this for third party ribbon update support.)
        }

        public enum CUIXMergeTarget
        {
            Default = 0
            //Update .cuix across the system.
            ,
            CurrentProfileOnly = 1
            //Only update the current profile.
        }

        /// <summary>
        /// Values set through the properties, for example when the task is read from XML; the
        /// getters may replace them with a registry override.
        /// </summary>
        CUIXMergeBehavior mergeBehavior;
        CUIXMergeTarget mergeTarget;

        private string SourceTaskFile { get; set; }

        public CUIXMergeBehavior MergeBehavior
        {
            get
            {
                if (HostApplicationServices.Current != null)
                {
                    var hkcupPath = Updates.CurrentProductUpdateRegistryKey;
                    if (hkcupPath != null)
                    {
                        using (var hkcup = Utils.OpenRegistry(hkcupPath, false, false))
                        {
                            if (hkcup != null)
                            {
                                // The registry value wins over the serialized field; if the key
                                // exists but lacks the value, the default string parses to
                                // Default. The field is returned only with no host, no key, or a
                                // string that does not parse (case-sensitive; numeric strings such
                                // as 2 also parse).
                                var productOverride = (string)hkcup.GetValue("CUIXMergeBehavior", "Default");
                                if (Enum.TryParse(productOverride, out CUIXMergeBehavior cmb))
                                {
                                    return cmb;
                                }
                            }
                        }
                    }
                }
                return mergeBehavior;
            }
            set
            {
                mergeBehavior = value;
            }
        }

        /// <summary>
        /// Same registry override as MergeBehavior, read from the CUIXMergeTarget value.
        /// </summary>
        public CUIXMergeTarget MergeTarget
        {
            get
            {
                if (HostApplicationServices.Current != null)
                {
                    var hkcupPath = Updates.CurrentProductUpdateRegistryKey;
                    if (hkcupPath != null)
                    {
                        using (var hkcup = Utils.OpenRegistry(hkcupPath, false, false))
                        {
                            if (hkcup != null)
                            {
                                var productOverride = (string)hkcup.GetValue("CUIXMergeTarget", "Default");
                                if (Enum.TryParse(productOverride, out CUIXMergeTarget cmt))
                                {
                                    return cmt;
                                }
                            }
                        }
                    }
                }
                return mergeTarget;
            }
            set
            {
                mergeTarget = value;
            }
        }

        /// <summary>
        /// Merges the explicit SourceFile into TargetFile: ribbons first, then workspaces unless
        /// the ribbon merge returned ERROR. Unlike RunMergeWorker it makes no backup, applies no
        /// merge behavior filter and does not run the external migrator.
        /// </summary>
        private CUIXMergeResult RunDirectMerge()
        {
            Logger.Log(Logger.Level.Info, string.Format("[Seamless] Merging {0} into {1}\n", SourceFile, TargetFile));
            
            RibbonMerger rm = new RibbonMerger();
            CUIXMergeResult result = rm.MergeCUIX(SourceFile, TargetFile, UpdateVersion, SourceTaskFile);
            if (result != CUIXMergeResult.ERROR)
            {
                WorkspaceMerger wm = new WorkspaceMerger();
                result = wm.MergeCUIX(SourceFile, TargetFile, UpdateVersion, SourceTaskFile);
            }
            return result;
        }

        /// <summary>
        /// Runs the migrator executable from the application folder silently and in place on the
        /// target, waiting for it to finish; returns false only when the process fails to start.
        /// </summary>
        private bool RunMergeAdMigrator(string sourceCUIX, string targetCUIX)
        {
            bool isSuccess = true;

            string admigratorExe = Path.Combine(Utils.GetApplicationFolder(), "AdMigrator.exe");
            using Process admigratorProcess = new Process() { StartInfo = new ProcessStartInfo(admigratorExe, $"/s /inplace /source \"{sourceCUIX}\" /target \"{targetCUIX}\"") };
            Logger.Log(Logger.Level.Debug, admigratorExe + " " + admigratorProcess.StartInfo.Arguments);

            // Redirecting stderr requires UseShellExecute false; reading it asynchronously after
            // Start keeps the child from blocking on a full pipe while WaitForExit waits.
            admigratorProcess.StartInfo.UseShellExecute = false;
            admigratorProcess.StartInfo.RedirectStandardError = true;
            admigratorProcess.ErrorDataReceived += new DataReceivedEventHandler
                (
                    (sender, args) =>
                    {
                        Logger.Log(Logger.Level.Debug, args.Data);
                    }
                );
            
            if (admigratorProcess.Start())
            {
                admigratorProcess.BeginErrorReadLine();
                admigratorProcess.WaitForExit();
            }
            else
            {
                Logger.LogAndAssert(Logger.Level.Debug, "[Seamless] AdMigrator failed to start.");
                isSuccess = false;
            }

            return isSuccess;
        }

        /// <summary>
        /// Merges one source CUIX into one target after backing it up: ribbons, then workspaces,
        /// then the external migrator. Returns SKIPPED when either file is missing or the merge
        /// behavior rejects the pair, and stops after the ribbon step when it does not return OK.
        /// </summary>
        private CUIXMergeResult RunMergeWorker(string sourceCUIX, string targetCUIX)
        {
            CUIXMergeResult result;

            var sourceFileName = Path.GetFileName(sourceCUIX);
            var currentProfCUIXFileName = Path.GetFileName(targetCUIX);

            bool bUpdateMatch = true;
            // Default accepts any pair. ProductNameOnly needs equal file names ignoring case, for
            // example acad.cuix into C:\p\ACAD.CUIX, and ProductRoamableOnly also needs the target
            // under the user support folder.
            switch (MergeBehavior)
            {
                case CUIXMergeBehavior.ProductNameOnly:
                    bUpdateMatch = sourceFileName.ToLower().Equals(currentProfCUIXFileName.ToLower());
                    break;
                case CUIXMergeBehavior.ProductRoamableOnly:
                    bUpdateMatch = sourceFileName.ToLower().Equals(currentProfCUIXFileName.ToLower())
                        && targetCUIX.ToLower().StartsWith(Utils.GetUserSupportFolder().ToLower(), StringComparison.Ordinal);
                    break;
                default:
                    break;
            }

            if (!string.IsNullOrEmpty(sourceCUIX) && File.Exists(sourceCUIX)
                                && !string.IsNullOrEmpty(targetCUIX) && File.Exists(targetCUIX)
                                && bUpdateMatch)
            {
                // The backup is taken before any merge step, so the pre-update file survives under
                // the _bak<version> name.
                BackupFile(targetCUIX);

                {
                    RibbonMerger rm = new RibbonMerger();
                    Logger.Log(Logger.Level.Verbose, $"Ribbon Merge Started({sourceCUIX} -> {targetCUIX})");
                    result = rm.MergeCUIX(sourceCUIX, targetCUIX, UpdateVersion, SourceTaskFile);
                    if (result != CUIXMergeResult.OK)
                    {
                        Logger.Log(Logger.Level.Verbose, "Ribbon merge ended with error or has already been merged.");
                        return result;
                    }
                }

                {
                    Logger.Log(Logger.Level.Verbose, $"Workspace Merge Started({sourceCUIX} -> {targetCUIX})");
                    WorkspaceMerger wm = new WorkspaceMerger();
                    result &= wm.MergeCUIX(sourceCUIX, targetCUIX, UpdateVersion, SourceTaskFile);
                }

                {
                    Logger.Log(Logger.Level.Verbose, $"AdMigrator Merge Started({sourceCUIX} -> {targetCUIX})");
                    RunMergeAdMigrator(sourceCUIX, targetCUIX);
                }
            }
            else
            {
                Logger.Log(Logger.Level.Verbose, "[Seamless] No update or main CUIX found.");
                result = CUIXMergeResult.SKIPPED;
            }

            return result;
        }

        /// <summary>
        /// Merges the update CUIX into the profile menu files of the current product for the
        /// current locale, or only into the current profile's CUIX when MergeTarget is
        /// CurrentProfileOnly.
        /// </summary>
        private CUIXMergeResult RunMerge()
        {
            Logger.Log(Logger.Level.Info, "[Seamless] Merging CUI...");
            CUIXMergeResult result = CUIXMergeResult.OK;

            CultureInfo cLocale = Utils.GetCurrentLocale();
            var state = Updates.CurrentProductUpdateState;
            // Without an update state for the current product nothing is merged and the result is
            // ERROR.
            if (state != null)
            {
                string rootUpdateCuix = Utils.GetRootUpdateCUIXPath();
                string mainUpdateCuix = Utils.GetMainUpdateCUIXPath(SourceFile, TaskFileName);
                switch (MergeTarget)
                {
                    default:
                        {
                            // The set collapses profiles sharing the same lowercased menu file and
                            // flag, so each such file is merged once.
                            var cuiTargets = new HashSet<Tuple<string, bool?>>();

                            //Collect the menu files of every profile for the current language.
                            foreach (var pd in state.Value.ProfileInfo.Where(x => x.LanguageCode == cLocale.LCID))
                            {
                                cuiTargets.Add(Tuple.Create(pd.MenuFile.ToLower(), pd.IsAutoCADProfile));
                            }

                            var bVanilla = Utils.IsVanillaAutoCAD();
                            string task = SourceTaskFile;
                            foreach (var cuiTargetInfo in cuiTargets)
                            {
                                var cuiTarget = cuiTargetInfo.Item1;
                                if (string.IsNullOrEmpty(Path.GetExtension(cuiTarget)))
                                {
                                    // Menu files may be stored without an extension; for example
                                    // c:\p\acad becomes c:\p\acad.cuix.
                                    cuiTarget += ".cuix";
                                }

                                var sourceCuix = mainUpdateCuix;
                                try
                                {
                                    if (!bVanilla)
                                    {
                                        var sourceMenuFileName = Path.GetFileName(sourceCuix).ToLower();
                                        var currentProfMenuFileName = Path.GetFileName(cuiTarget).ToLower();
                                        var rootMenuFileName = Utils.GetRootProductName() + ".cuix";

                                        bool bRootUpdate = true;
                                        if (cuiTargetInfo.Item2 is bool b)
                                        {
                                            //Use given value if given value.
                                            bRootUpdate = b;
                                        }
                                        else
                                        {
                                            //If not given, perform test based on cuix name.
                                            bRootUpdate = currentProfMenuFileName.Equals(rootMenuFileName);
                                        }

                                        // A root target takes the root update CUIX, and
                                        // SourceTaskFile switches to the root task name for this
                                        // target only; it is restored after the try block. A
                                        // non-root target is skipped when the main update itself
                                        // is named like the root menu.
                                        if (bRootUpdate)
                                        {
                                            sourceCuix = rootUpdateCuix;
                                            SourceTaskFile = Utils.GetRootProductName() + ".task";
                                        }
                                        else if (sourceMenuFileName.Equals(rootMenuFileName))
                                        {
                                            //Skip regular updates for a vertical cuix
                                            Logger.Log(Logger.Level.Verbose, $"Skipping merge for vertical ({sourceCuix}) -> ({cuiTarget})");
                                            continue;
                                        }
                                    }

                                    if (!string.IsNullOrEmpty(sourceCuix))
                                    {
                                        // result keeps only the most recent outcome; an empty
                                        // source leaves the previous value in place.
                                        result = RunMergeWorker(sourceCuix, cuiTarget);
                                    }

                                    if (result == CUIXMergeResult.ERROR)
                                    {
                                        // An ERROR result becomes an exception so the catch below
                                        // logs it with both paths, and the loop then goes on to
                                        // the next target.
                                        throw new Exception("Internal Error while merging");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.LogAndAssert(Logger.Level.Verbose, $"[Seamless] Merging failed ({sourceCuix}) -> ({cuiTarget}): \n\t{ex.Message}");
                                }

                                //Restore to original task file.
                                if (!SourceTaskFile.Equals(task))
                                {
                                    SourceTaskFile = task;
                                }
                            }
                        }
                        break;
                    case CUIXMergeTarget.CurrentProfileOnly:
                        {
                            //The only update that can be done here is the current CUIx, so that means we are updating if current cui is same as system cuix
                            var userCUIXPath = Utils.GetCurrentProfileCUIXPath();
                            // Only the current profile's CUIX receives the main update; no choice
                            // between root and non-root sources is made here.
                            result = RunMergeWorker(mainUpdateCuix, userCUIXPath);
                        }
                        break;
                }
            }
            else
            {
                result = CUIXMergeResult.ERROR;
            }
            return result;
        }

        /// <summary>
        /// settings is stored as SourceTaskFile for the mergers. Without a TargetFile the
        /// profile-driven merge runs; with one, a direct merge also needs SourceFile. Only ERROR
        /// counts as failure, so SKIPPED still reports success.
        /// </summary>
        public override bool Run(object settings)
        {
            SourceTaskFile = settings as string;

            if (String.IsNullOrEmpty(TargetFile))
                return RunMerge() != CUIXMergeResult.ERROR;
            else
                return !String.IsNullOrEmpty(SourceFile) && !String.IsNullOrEmpty(TargetFile) && RunDirectMerge() != CUIXMergeResult.ERROR;
        }
    }

    [Serializable]
    public class LINMergeTask : FileMergeTask
    {
        /// <summary>
        /// Each subclass picks its migrator and file pattern; the using block disposes the migrator
        /// once the base run returns.
        /// </summary>
        public override bool Run(object settings)
        {
            using (var migrator = new LINFileMigrator()) return base.Run(migrator, "*.lin");
        }
    }

    [Serializable]
    public class PGPMergeTask : FileMergeTask
    {
        public override bool Run(object settings)
        {
            // Same flow as the LIN task, applied to *.pgp files.
            using (var migrator = new PGPFileMigrator()) return base.Run(migrator, "*.pgp");
        }
    }

    [Serializable]
    public class PATMergeTask : FileMergeTask
    {
        public override bool Run(object settings)
        {
            // Same flow again, applied to *.pat files.
            using (var migrator = new PATFileMigrator()) return base.Run(migrator, "*.pat");
        }
    }
}
