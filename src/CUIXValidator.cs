/*
 * Loads a customization file into a CustomizationSection and reports its problems as text. The
 * constructor swallows load failures and leaves the section null, which ValidateCUIX reports as a
 * load failure. ValidateCUIX starts from the parse errors the section collected, then uses
 * reflection to find each method of the class marked with ValidationMethod and invokes it.
 * Bool-returning checks receive the shared StringBuilder for their messages, and their results are
 * combined into the overall verdict.
 */
using Autodesk.AutoCAD.Customization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Autodesk.AutoCAD.AcSeamless
{
    //Helpers
    [AttributeUsage(AttributeTargets.Method)]
    class ValidationMethod:Attribute
    {

    }

    class CUIXValidator
    {
        /// <summary>
        /// Null when the file could not be loaded; ValidateCUIX checks this before anything else.
        /// </summary>
        CustomizationSection CUISource = null;
        public CUIXValidator(string srcFile)
        {
            try
            {
                CUISource = new CustomizationSection(srcFile);
            }
            catch (Exception)
            {
                // Any exception from loading is treated like a missing file, so the constructor
                // does not throw for a bad path or a corrupt file.
                CUISource = null;
            }
            if (CUISource == null)
            {
                Logger.Log(Logger.Level.Info, "Invalid or missing CUI file");
            }
        }

        public string ValidateCUIX()
        {
            if (CUISource == null) return "CUI load Failed.";
            // Instance members are searched whether public or not, so internal checks such as
            // ValidateHelper_UserVersion are found; GetMethods returns them in no guaranteed
            // order.
            IEnumerable<MethodInfo> methods = typeof(CUIXValidator).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Where(x => x.GetCustomAttribute(typeof(ValidationMethod))!=null);
            // Starts valid only if the loader reported no parse errors; a null error list counts
            // as none.
            bool isValid = CUISource.CUIParseError == null || CUISource.CUIParseError.Count == 0;
            StringBuilder sb = new StringBuilder();
            if (CUISource.CUIParseError != null)
            {
                foreach (string error in CUISource.CUIParseError)
                {
                    sb.AppendLine(error); 
                }
            }
            foreach (MethodInfo method in methods)
            {
                if (method.ReturnType == typeof(bool))
                {
                    // The non-short-circuit & lets every check run and append its messages even
                    // after an earlier one has failed.
                    isValid = isValid & (bool)method.Invoke(this,new object[] { sb });
                }
                else
                {
                    // Methods not returning bool are invoked with no arguments, so they must be
                    // parameterless, and their outcome does not change isValid.
                    method.Invoke(this, null);
                }
            }

            if (isValid)
            {
                // The marker is appended after any messages, so it can follow text written by
                // checks that still returned true.
                sb.AppendLine("No Error");
            }
            return sb.ToString();
        }

        #region CUIX Helper Methods
        /// <summary>
        /// Helper function attempts to find CUI objects that have a UserVersion > 0
        /// Makes sure that the root CUIx we show users isn't a user CUIx.
        /// </summary>
        /// <param name="msgs"></param>
        /// <returns>True indicates no user modification and its safe to pass the CUIx</returns>
        [ValidationMethod]
        internal bool ValidateHelper_UserVersion(StringBuilder msgs)
        {
            List<CustomizationElement> errorItems = new List<CustomizationElement>();
            // Every public property of the menu group whose type name ends in Collection is
            // walked, so new collection kinds are covered without being listed.
            foreach (PropertyInfo pi in CUISource.MenuGroup.GetType().GetProperties())
            {
                if (pi.PropertyType.Name.EndsWith("Collection", StringComparison.Ordinal))
                {
                    // Properties whose value is not a CollectionBase give null here and are
                    // skipped.
                    CollectionBase collection = pi.GetValue(CUISource.MenuGroup) as CollectionBase;
                    if (collection != null)
                    {
                        foreach (ElementBase elem in collection.Cast<ElementBase>())
                        {
                            if (elem is CustomizationElement)
                            {
                                CustomizationElement ce = elem as CustomizationElement;
                                if (ce.Revision != null)
                                {
                                    if (ce.Revision.UserVersion > 0)
                                    {
                                        errorItems.Add(ce);
                                        // Elements without an ElementID are named by their type
                                        // and the collection property that holds them.
                                        msgs.AppendFormat("{0} is marked as user modified. It should not be. Set UserVersion=\"0\"\n",
                                            string.IsNullOrEmpty(ce.ElementID) ? ce.GetType().ToString() + " in " + pi.Name : ce.ElementID);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return errorItems.Count == 0;
        }
        #endregion
    }
}
