/*
 * Searches and edits the ribbon tree of an AutoCAD customization section. RecurseCUIElements uses
 * reflection to find every customization collection on the menu group's ribbon root. It hands each
 * element to RecurseSubItems, which walks down through "Items" properties and collects the
 * elements a predicate accepts. GetUpdateElements and the string overload of FindElement are such
 * predicates. The remaining helpers work on RibbonItem trees directly: they list descendants, walk
 * up to an ancestor, or detach an item from its parent's Items collection.
 */
using Autodesk.AutoCAD.Customization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.AcSeamless
{
    internal static class RibbonHelper
    {
        /// <summary>
        /// Finds all elements that have an update version specified.
        /// </summary>
        /// <param name="updateVersion">Only elements with this update version will be returned.  Null will return all regardless of update version.</param>
        /// <param name="updateSource">Only elements with this update source will be returned.  Null will return all regardless of update source.</param>
        public static List<CustomizationElement> GetUpdateElements(CustomizationSection cui, int? updateVersion = null, string updateSource = null)
        {
            // Passing false keeps searching below a match, so a container and its matching
            // children can both be returned.
            return RecurseCUIElements(cui, x =>
            {
                // Elements without revision data never match.
                if (x.Revision != null)
                {
                    // A given updateVersion must match exactly; without one, any UpdateVersion
                    // above zero qualifies. For example, with null, an element at version 3 passes
                    // but one at 0 does not.
                    if (updateVersion.HasValue ? x.Revision.UpdateVersion == updateVersion.Value : x.Revision.UpdateVersion > 0)
                    {
                        // An empty updateSource behaves like null. Otherwise string.Equals makes
                        // an ordinal, case-sensitive comparison.
                        return string.IsNullOrEmpty(updateSource) || updateSource.Equals(x.Revision.UpdateSource);
                    }
                }

                return false;
            },
                false);
        }

        public static CustomizationElement FindElement(CustomizationSection cui, string id)
        {
            // Stopping on a match skips only that match's descendants, and sibling branches are
            // still searched. FirstOrDefault returns the first match in walk order, or null when
            // none is found.
            return RecurseCUIElements(cui, x => x.ElementID != null && x.ElementID.Equals(id), true).FirstOrDefault();
        }

        public static IEnumerable<T> FindElement<T>(RibbonItemCollection items)
        {
            // Where filters before the typed Cast, so items that are not T are skipped rather than
            // causing an exception.
            return items.Cast<RibbonItem>().Where(x => x is T).Cast<T>();
        }

        public static IEnumerable<T> FindElement<T>(IEnumerable<RibbonItem> items)
        {
            return items.Where(x => x is T).Cast<T>();
        }

        public static RibbonItem FindParent<T>(RibbonItem item)
        {
            // The search starts at the parent, so the item itself is never returned even if it is
            // a T. It ends at the first Parent that is not a RibbonItem.
            var parent = item.Parent as RibbonItem;

            if (parent != null)
            {
                do
                {
                    if (parent is T)
                    {
                        return parent as RibbonItem;
                    }

                    parent = parent.Parent as RibbonItem;

                } while (parent != null);
            }

            return null;
        }

        public static List<CustomizationElement> RecurseCUIElements(CustomizationSection cui, Func<CustomizationElement, bool> func, bool stopRecurseWhenTrue = false)
        {
            var updatedElements = new List<CustomizationElement>();

            // Every public property whose type is a CustomizationCollection gets searched,
            // whatever kind of element it holds.
            foreach (var property in cui.MenuGroup.RibbonRoot.GetType().GetProperties())
            {
                if (typeof(CustomizationCollection).IsAssignableFrom(property.PropertyType))
                {
                    var val = property.GetValue(cui.MenuGroup.RibbonRoot) as CustomizationCollection;

                    // A collection property that is currently null is skipped.
                    if (val != null)
                    {
                        foreach (CustomizationElement item in val.Cast<CustomizationElement>())
                        {
                            RecurseSubItems(item, updatedElements, func, stopRecurseWhenTrue);
                        }
                    }
                }
            }

            return updatedElements;
        }

        /// <summary>
        /// Recursively walks the item and its Items collections, storing every element for which func returns true in the updatedElements.
        /// </summary>
        private static void RecurseSubItems(CustomizationElement item, List<CustomizationElement> updatedElements, Func<CustomizationElement, bool> func, bool stopRecurseWhenTrue)
        {
            bool recurseUntilLeaf = true;

            // The predicate runs on every visited element, including the top-level ones from the
            // ribbon root's collections.
            if (func(item))
            {
                updatedElements.Add(item);
                // With stopRecurseWhenTrue set, a matched element becomes a leaf for this walk.
                recurseUntilLeaf = !stopRecurseWhenTrue;
            }

            if (recurseUntilLeaf)
            {

                var itemsProperty = item.GetType().GetProperty("Items");

                if (itemsProperty != null)
                {
                    // An element with no Items property, a null Items value or an Items value that
                    // is not a CollectionBase is treated as a leaf.
                    var itemsCollection = itemsProperty.GetValue(item) as CollectionBase;

                    if (itemsCollection != null)
                    {
                        foreach (CustomizationElement subItem in itemsCollection.Cast<CustomizationElement>())
                        {
                            RecurseSubItems(subItem, updatedElements, func, stopRecurseWhenTrue);
                        }
                    }
                }
            }
        }

        public static List<RibbonItem> Flatten(RibbonItem item)
        {
            var flattened = new List<RibbonItem>();

            flattened.Add(item);

            var itemsProperty = item.GetType().GetProperty("Items");

            if (itemsProperty != null)
            {
                var itemsCollection = itemsProperty.GetValue(item) as CollectionBase;

                if (itemsCollection != null)
                {
                    // The children are copied with ToList before the loop, so the walk reads a
                    // snapshot of the collection.
                    foreach (RibbonItem subItem in itemsCollection.Cast<RibbonItem>().ToList())
                    {
                        // The result is in pre-order: the item comes first, then each child's
                        // subtree in turn. For a panel holding row A (with button b) and row B,
                        // the result is [panel, A, b, B].
                        flattened = flattened.Concat(Flatten(subItem)).ToList();
                    }
                }
            }

            return flattened;
        }

        public static void RemoveSelfFromParent(RibbonItem item)
        {
            if (item.Parent != null)
            {
                var itemsProperty = item.Parent.GetType().GetProperty("Items");

                if (itemsProperty != null)
                {
                    // Nothing happens unless the parent's Items is a RibbonItemCollection; in any
                    // other case the item stays attached.
                    var itemsCollection = itemsProperty.GetValue(item.Parent) as RibbonItemCollection;

                    if (itemsCollection != null)
                    {
                        itemsCollection.Remove(item);
                    }
                }
            }
        }

        /// <summary>
        /// Remove the item from the parent if the item is a container (RibbonRow, RibbonPanel, etc.) and the container has no child items.
        /// </summary>
        /// <returns>Whether or not the item was removed.</returns>
        public static bool RemoveEmptyContainer(RibbonItem item)
        {
            //Make sure the item is a type of container.
            if (item is RibbonRow || item is AbstractRibbonSubPanel)
            {
                // A container type without an Items property is left alone, and the method returns
                // false.
                var itemsProperty = item.GetType().GetProperty("Items");

                if (itemsProperty != null)
                {
                    var itemsCollection = itemsProperty.GetValue(item) as RibbonItemCollection;

                    //If the container doesn't have any items, remove it, since it's empty.
                    if (itemsCollection != null)
                    {
                        // Returning true does not confirm detachment, because RemoveSelfFromParent
                        // may do nothing.
                        if (itemsCollection.Count == 0)
                        {
                            RemoveSelfFromParent(item);
                            return true;
                        }
                    }
                    else //If the collection is null, remove it as well.
                    {
                        RemoveSelfFromParent(item);
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
