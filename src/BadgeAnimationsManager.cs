/*
 * Tracks which ribbon tabs have been visited so that badge animations play only on a tab's first
 * visit, and stores that set as UTF-8 JSON bytes in the current product update state. Each Begin
 * call pushes the current Badge.EnableAnimations value onto a stack, and the matching End call
 * pops it back. The visited set is created lazily on the first Begin call. It is loaded from
 * stored state unless EnablePersistentAnimations has asked for a deferred clear. EndAnimations
 * relies on the stack that a prior Begin call creates.
 */
using Autodesk.Internal.Windows;
using Autodesk.Windows;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text.Json;

namespace Autodesk.AutoCAD.AcSeamless
{
    public static class BadgeAnimationsManager
    {
        public static bool DeserializeVisitedTabs()
        {
            // Loading needs an existing set, and InitializeVisitedTabs creates an empty one before
            // calling here, so a call made before any Begin returns false and loads nothing.
            if (visitedTabs == null || Updates.CurrentProductUpdateState.HasValue == false)
            {
                return false;
            }

            var updates = Updates.CurrentProductUpdateState.Value;

            // Missing or empty stored bytes leave the in-memory set unchanged.
            if (updates.VisitedTabs == null || updates.VisitedTabs.Length == 0)
            {
                return false;
            }

            try
            {
                // Replaces the whole in-memory set, so any tabs added since the last save are
                // dropped.
                visitedTabs = JsonSerializer.Deserialize<HashSet<string>>(updates.VisitedTabs);
            }
            catch (Exception)
            {
                // Malformed stored data resets tracking to an empty set, so every tab counts as
                // unvisited.
                visitedTabs = new HashSet<string>();
                return false;
            }
            return true;
        }

        public static bool SerializeVisitedTabs()
        {
            if (visitedTabs == null || Updates.CurrentProductUpdateState.HasValue == false)
            {
                return false;
            }

            // Value returns a copy of the nullable struct, so the edited copy must be assigned
            // back for the new bytes to persist.
            var updates = Updates.CurrentProductUpdateState.Value;

            try
            {
                updates.VisitedTabs = JsonSerializer.SerializeToUtf8Bytes<HashSet<string>>(visitedTabs);
                Updates.CurrentProductUpdateState = updates;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Null means tracking has not started yet; the first Begin call creates it.
        /// </summary>
        static HashSet<string> visitedTabs;
        /// <summary>
        /// Runs its body only once, while the set is still null. A pending deferred clear skips
        /// loading, so the set starts empty. The active tab is then marked visited, so it does not
        /// animate. Exceptions are swallowed and can leave a partly filled set.
        /// </summary>
        private static void InitializeVisitedTabs()
        {
            try
            {
                if (visitedTabs == null)
                {
                    visitedTabs = new HashSet<string>();
                    var ribbon = ComponentManager.Ribbon;

                    if (clearVisitedTabsDeferred)
                    {
                        clearVisitedTabsDeferred = false;
                    }
                    else
                    {
                        DeserializeVisitedTabs();
                    }

                    if (ribbon != null && ribbon.ActiveTab != null)
                    {
                        visitedTabs.Add(ribbon.ActiveTab.Id);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Holds one saved Badge.EnableAnimations value for each Begin call not yet ended.
        /// </summary>
        static Stack<bool> badgeAnimationStack;
        static bool appLevelBadgeAnimations = false;
        static bool clearVisitedTabsDeferred = false;

        /// <summary>
        /// If the set does not exist yet, the deferred flag makes InitializeVisitedTabs skip
        /// loading. If it exists, it is cleared now, and BeginTabAnimations clears it once more and
        /// resets the flag.
        /// </summary>
        public static void EnablePersistentAnimations()
        {
            appLevelBadgeAnimations = true;
            clearVisitedTabsDeferred = true;

            //Reset this to make it easier to test and develop
            if (visitedTabs != null)
            {
                visitedTabs.Clear();
            }
        }

        public static void DisablePersistentAnimations()
        {
            appLevelBadgeAnimations = false;
        }
        public static bool PersistentAnimationsEnabled()
        {
            return appLevelBadgeAnimations;
        }

        /// <summary>
        /// The flag is forced on only while app-level animations are enabled; otherwise the current
        /// flag stays as it was.
        /// </summary>
        public static void BeginAnimations()
        {
            if (badgeAnimationStack == null)
            {
                badgeAnimationStack = new Stack<bool>();
            }
            badgeAnimationStack.Push(Badge.EnableAnimations);
            InitializeVisitedTabs();

            if (appLevelBadgeAnimations)
            {
                Badge.EnableAnimations = true;
            }
        }

        public static void EndAnimations()
        {
            if (badgeAnimationStack.Count > 0)
            {
                // Restores the value saved by the matching Begin call; with nothing saved,
                // animations are switched off.
                Badge.EnableAnimations = badgeAnimationStack.Pop();
            }
            else
            {
                Badge.EnableAnimations = false;
            }
        }

        /// <summary>
        /// Always pushes, so callers must call EndTabAnimations even when this returns false. It
        /// returns true only on the tab's first visit and ignores the app-level flag.
        /// </summary>
        public static bool BeginTabAnimations(string tabId)
        {
            if (badgeAnimationStack == null)
            {
                badgeAnimationStack = new Stack<bool>();
            }
            badgeAnimationStack.Push(Badge.EnableAnimations);
            InitializeVisitedTabs();

            // Applies a clear requested by EnablePersistentAnimations when the set already
            // existed, so every tab animates again.
            if (clearVisitedTabsDeferred)
            {
                visitedTabs.Clear();
                clearVisitedTabsDeferred = false;
            }

            //Only spin the icons the first time the user visits the tab
            if (visitedTabs != null && !visitedTabs.Contains(tabId))
            {
                Badge.EnableAnimations = true;
                // Recorded in memory only; SerializeVisitedTabs must be called to store it.
                visitedTabs.Add(tabId);
                return true;
            }
            return false;
        }

        public static void EndTabAnimations()
        {
            EndAnimations();
        }

        public static bool IsTabVisited(string tabId)
        {
            // Returns false before tracking has started, even for tabs that are stored.
            return visitedTabs != null && visitedTabs.Contains(tabId);
        }
    }
}
