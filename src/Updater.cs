/*
 * Applies or rolls back update tasks for a product by comparing a global task file with the user's
 * copy in the roamable folder. When the current revision is at least the previous one, global
 * tasks whose IDs are missing locally are run inside a MergeModeHelper scope if the state asks for
 * merging, and on success are recorded in the local file. When the revision went down, local tasks
 * of the previous revision are removed and the CUIX merges are undone. The parameterless Run
 * handles the base product's task file first and then the current product's when its state
 * differs.
 */
using Autodesk.AutoCAD.AcSeamless;
using Autodesk.AutoCAD.AcSeamless.NativeMethods;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using File = System.IO.File;

namespace Autodesk.AutoCAD.AcSeamless
{
    class Updater
    {
        public Updater()
        {
        }

        /// <summary>
        /// The local task file lists tasks already applied for this user; it is read before
        /// branching because both paths use it.
        /// </summary>
        public void Run(Updates.PerProductUpdateState state, string taskFileName)
        {
            uint prevVer = state.UpdatesPrevRevValue.Value;
            uint curVer = state.UpdatesCurrRevValue.Value;
            Logger.Log(Logger.Level.Always, $"\n[Updater] Using task file {taskFileName}, prev ver {prevVer.ToString()}, curr ver {curVer.ToString()}");
            string localTaskFile = Path.Combine(HostApplicationServices.Current.RoamableRootFolder, taskFileName);
            var localTask = SeamlessTasks.Parse(localTaskFile);
            // Equal revisions also take this path; the task file comparison then decides whether
            // anything runs.
            if (prevVer <= curVer)
            {
                //These should not throw because we verified them in the checker.
                string globalFile = Path.Combine(Utils.GetGlobalUpdatePath(), taskFileName);
                SeamlessTasks globalTask = SeamlessTasks.Parse(globalFile);
                //Check update status
                bool bUserUpdateRequired = false;
                // A missing or empty global file means there is nothing to apply, but the
                // first-run flag below is still set.
                if (globalTask == null || globalTask.Tasks == null || globalTask.Tasks.Length == 0)
                {
                    bUserUpdateRequired = false;
                    Logger.Log(Logger.Level.Info, "Bad or missing global task file (" + globalFile + ")");
                }
                else if (localTask == null || localTask.Tasks == null || localTask.Tasks.Length == 0)
                {
                    bUserUpdateRequired = true;
                }
                else
                {
                    // Any difference in serialized XML, such as a changed order or property,
                    // triggers an update, even if GetDiff then finds no new IDs.
                    bUserUpdateRequired = !SeamlessTasks.Compare(globalTask, localTask);
                }

                bool bSuccess = true;
                if (bUserUpdateRequired)
                {
                    //Add new tasks to local task file
                    SeamlessTasks diff = SeamlessTasks.GetDiff(globalTask, localTask);
                    Logger.Log(Logger.Level.Info, $"Task Count: {diff.Tasks.Count()}");
                    {
                        // When merging is off the tasks are not run, yet bSuccess stays true, so
                        // they are still recorded as applied.
                        if (state.DoMerge)
                        {
                            //Run Tasks
                            using (new MergeModeHelper())
                            {
                                foreach (SeamlessTask t in diff.Tasks)
                                {
                                    // &= keeps running the remaining tasks after a failure, but
                                    // any failure keeps the local file unchanged, so every task is
                                    // tried again next time.
                                    bSuccess &= t.Run(taskFileName);
                                }
                            }
                        }
                    }

                    //Write new file or add to existing task file
                    if (bSuccess)
                    {
                        try
                        {
                            // A parsed local file gets the new tasks appended; otherwise the whole
                            // global file is copied, so the local copy starts out identical to it.
                            if (File.Exists(localTaskFile) && localTask != null)
                            {
                                // Attributes are cleared because Write deletes the file first,
                                // which would fail on a read-only file.
                                File.SetAttributes(localTaskFile, FileAttributes.Normal);
                                List<SeamlessTask> union = new List<SeamlessTask>(localTask.Tasks);
                                union.AddRange(diff.Tasks);
                                localTask.Tasks = union.ToArray();
                                SeamlessTasks.Write(localTask, localTaskFile);
                                Logger.Log(Logger.Level.Info, $"Added {diff.Tasks.Length} tasks to {localTaskFile}");
                            }
                            else
                            {
                                File.Copy(globalFile, localTaskFile, true);
                                Logger.Log(Logger.Level.Info, $"Copied {globalFile} -> {localTaskFile}");
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Logger.LogAndAssert(Logger.Level.Info, "Failed to copy local task file: " + ex.ToString());
                        }
                    }
                }
                else
                {
                    Logger.Log(Logger.Level.Info, "No Updates or Updates already applied for user.");
                }

                //Mark the first run for the current user as done.
                if (!Updates.CurrentUserFirstRunDone)
                {
                    Updates.CurrentUserFirstRunDone = true;
                }
            }
            else if (curVer < prevVer)
            {
                if (localTask != null && localTask.Tasks != null)
                {
                    //Remove task file if not needed anymore.
                    List<SeamlessTask> localTasks = new List<SeamlessTask>(localTask.Tasks);
                    // Only tasks whose UpdateVersion equals the revision being rolled back from
                    // are removed; for example prevVer 5 removes tasks tagged 5 and keeps those
                    // tagged 3.
                    int nRemovedTask = localTasks.RemoveAll(x => x.UpdateVersion == prevVer);
                    // An emptied list deletes the file instead of writing an empty one, so the
                    // next update finds no local tasks.
                    if (localTasks.Count == 0)
                    {
                        if (File.Exists(localTaskFile))
                        {
                            File.SetAttributes(localTaskFile, FileAttributes.Normal);
                        }
                        File.Delete(localTaskFile);
                        Logger.Log(Logger.Level.Info, $"Deleted {localTaskFile} due to no task count");
                    }
                    else
                    {
                        localTask.Tasks = localTasks.ToArray();
                        SeamlessTasks.Write(localTask, localTaskFile);
                        Logger.Log(Logger.Level.Info, $"Removed {nRemovedTask} tasks from {localTaskFile}");
                    }
                }

                //Rollback the tasks
                using (new MergeModeHelper())
                {
                    // The rollback runs in the same forced mode as the merges it undoes.
                    CUIUnmerger.UnmergeCUIX(state, taskFileName);
                }
            }
        }

        public void Run()
        {
            //Run root (e.g. ACAD.task) first for vertical updates first.
            if(Updates.BaseProductUpdateState != null)
            {
                Run(Updates.BaseProductUpdateState.Value, Utils.GetRootProductName() + ".task");
            }

            //Run current(e.g. ARCHITECTURE.task) updates if based on product is a vertical product.
            if (!Utils.IsVanillaAutoCAD())
            {
                if (Updates.CurrentProductUpdateState != null)
                {
                    // The current product's file is processed only when its state differs from the
                    // base state, so the same state is not run twice.
                    var baseState = Updates.BaseProductUpdateState;
                    if (!(baseState.Equals(Updates.CurrentProductUpdateState.Value)))
                    {
                        // A missing product name falls back to acad.task; the name is lowercased
                        // to form the file name.
                        Run(Updates.CurrentProductUpdateState.Value, (NativeMethods.UserData.GetProductName()?.ToLower() ?? "acad") + ".task");
                    }
                }
            }
        }

        /// <summary>
        /// Temporarily forces the customization library's private static _mode field to
        /// DistributionMode through reflection, and puts the previous values back on Dispose;
        /// callers wrap merge work in a using block.
        /// </summary>
        internal class MergeModeHelper : IDisposable
        {
            private const int DistributionMode = 3;

            int _modePrevious = -1;
            bool _bModeComputedPrevious;
            bool _restoreMode, _restoreComputed;
            public MergeModeHelper()
            {
                //Set to distirbution mode
                Assembly assembly = ExtensionLoader.Load("AcCUI.dll");
                if (assembly != null)
                {
                    Type type = assembly.GetType("Autodesk.AutoCAD.Customization.CUISharedUtil", false);
                    if (type != null)
                    {
                        var fields = type.GetFields(BindingFlags.Static | BindingFlags.NonPublic);
                        if (fields != null && fields.Length > 0)
                        {
                            // Each field's previous value is saved and its restore flag set only
                            // when that field is found, so Dispose touches only the fields that
                            // were changed.
                            foreach (var field in fields)
                            {
                                if (field.Name == "_isModeComputed")
                                {
                                    _bModeComputedPrevious = (bool)field.GetValue(null);
                                    field.SetValue(null, true); //to avoid conditional optimization
                                    _restoreComputed = true;
                                }
                                else if (field.Name == "_mode")
                                {
                                    _modePrevious = (int)field.GetValue(null);
                                    field.SetValue(null, DistributionMode);
                                    _restoreMode = true;
                                }
                            }
                        }
                    }
                }
            }

            #region IDisposable Support
            private bool disposedValue = false;
            protected virtual void Dispose(bool disposing)
            {
                // Neither field was found, so nothing was changed and there is nothing to restore.
                if (!(_restoreMode || _restoreComputed)) return;

                // disposedValue makes a second Dispose call a no-op.
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        //Restore mode
                        Assembly assembly = ExtensionLoader.Load("AcCUI.dll");
                        if (assembly != null)
                        {
                            Type type = assembly.GetType("Autodesk.AutoCAD.Customization.CUISharedUtil", false);
                            if (type != null)
                            {
                                var fields = type.GetFields(BindingFlags.Static | BindingFlags.NonPublic);
                                if (fields != null && fields.Length > 0)
                                {
                                    foreach (var field in fields)
                                    {
                                        if (_restoreComputed && field.Name == "_isModeComputed")
                                        {
                                            field.SetValue(null, _bModeComputedPrevious);
                                        }
                                        else if (_restoreMode && field.Name == "_mode")
                                        {
                                            field.SetValue(null, _modePrevious);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    disposedValue = true;
                }
            }

            public void Dispose()
            {
                Dispose(true);
            }
            #endregion
        }
    }
}
