/*
 * Resolves the folders and files that a CUIX update reads: user, support, application and update
 * folders, the current profile's menu file, and the update CUIX files. It does this from host
 * application services, the registry and the product registry key. The update lookups build on
 * GetLocalUpdatePath, which is formed from the assembly folder and the language folder. Most
 * lookups return null and log at Info level when the host or the file is absent. The file also
 * supplies byte-wise stream comparison, registry key opening, splitting of the product key, and a
 * check for user-edited CUIX elements.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.AcSeamless.NativeMethods;
using Autodesk.AutoCAD.CustomMigrator;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System.IO;
using System.Reflection;

namespace Autodesk.AutoCAD.AcSeamless
{
    static class Utils
    {
        public static string GetUserDataCacheFolder()
        {
            var hostApp = HostApplicationServices.Current;
            if (hostApp != null)
            {
                // Returns null when no host application services exist.
                return MigUtil.GetUserDataCacheFolder(hostApp.MachineRegistryProductRootKey);
            }
            return null;
        }

        public static string GetLanguageFolder()
        {
            return MigUtil.GetProductLanguageFolder();
        }

        public static string GetUserSupportFolder()
        {
            var hostApp = HostApplicationServices.Current;
#pragma warning disable CS8602 // Dereference of a possibly null reference.
            if (hostApp != null)
            {
                // Gives the roamable root folder with a Support subfolder appended.
                return Path.Combine(hostApp.RoamableRootFolder, @"Support");
            }
#pragma warning restore CS8602 // Dereference of a possibly null reference.
            return null;
        }

        public static string GetApplicationFolder()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public static string GetCurrentProfileCUIXPath()
        {
            string curProdReg = HostApplicationServices.Current.UserRegistryProductRootKey;
            string defProfileName = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CPROFILE") as string;
            // Builds the HKCU path of the active profile (CPROFILE) under the user product root
            // key; its MenuFile value names the customization file.
            string regPath = string.Format(@"{0}\Profiles\{1}\General Configuration", curProdReg, defProfileName);
            using RegistryKey keyDefProfileCustomization = Registry.CurrentUser.OpenSubKey(regPath);
            if (keyDefProfileCustomization != null)
            {
                string cuixPath = keyDefProfileCustomization.GetValue("MenuFile") as string;
#pragma warning disable CS8604 // Possible null reference argument.
                // A MenuFile value with no extension, such as "acad", gets ".cuix" appended to
                // become "acad.cuix". A path is returned only if that file exists.
                if (string.IsNullOrEmpty(Path.GetExtension(cuixPath)))
                {
                    cuixPath += ".cuix";
                }
#pragma warning restore CS8604 // Possible null reference argument.
                if (File.Exists(cuixPath))
                {
                    return cuixPath;
                }
                else
                {
                    Logger.Log(Logger.Level.Info, $"[Seamless] {cuixPath} does not exist.");
                }
            }
            else
            {
                Logger.Log(Logger.Level.Info, $"[Seamless] {regPath} does not exist.");
            }
            return null;
        }

        public static string GetLocalUpdatePath()
        {
            // Yields <assembly folder>\Update\<language folder>\Support.
            return Path.Combine(GetGlobalUpdatePath(), GetLanguageFolder(), @"Support");
        }

        public static string GetGlobalUpdatePath()
        {
            return Path.Combine(GetApplicationFolder(), @"Update");
        }

        public static string GetMainUpdateCUIXPath(string filePath, string defaultFileName)
        {
            var hostApp = HostApplicationServices.Current ;
            if (hostApp != null)
            {
                // Lookup order: filePath as given, then filePath relative to the local update
                // folder, then defaultFileName + ".cuix" in that folder. The first existing file
                // wins, and a miss at each step is logged.
                if (!string.IsNullOrEmpty(filePath))
                {
                    if (File.Exists(filePath))
                    {
                        return filePath;
                    }
                    string basePath = Path.Combine(Utils.GetLocalUpdatePath(), filePath);
                    if (File.Exists(basePath))
                    {
                        return basePath;
                    }
                    Logger.Log(Logger.Level.Info, $"[Seamless] {filePath} does not exist.");
                }

                var fileName = defaultFileName + ".cuix";
                var fileWithoutPath = Path.Combine(GetLocalUpdatePath(), fileName);
                if (File.Exists(fileWithoutPath))
                {
                    return fileWithoutPath;
                }
                Logger.Log(Logger.Level.Info, $"[Seamless] {fileWithoutPath} does not exist.");
            }
            // Null when there is no host or when none of the candidates exists.
            return null;
        }

        public static string GetRootUpdateCUIXPath()
        {
            var prodName = GetRootProductName();
            if (!string.IsNullOrEmpty(prodName))
            {
                string fileName = prodName + ".cuix";
                // Unlike the other lookups, this path is returned even when the file is missing;
                // the miss is only logged. Callers must check for existence themselves.
                string res = Path.Combine(Utils.GetLocalUpdatePath(), fileName);
                if (!File.Exists(res))
                {
                    Logger.Log(Logger.Level.Info, $"[Seamless] {res} does not exist.");
                }
                return res;
            }
            return null;
        }

        public static bool IsStreamIdentical(Stream fs1, Stream fs2)
        {
            if (fs1 == null || fs2 == null ) return false;
            // Lengths are compared up front only when both streams can seek; otherwise a length
            // difference shows up as unequal read counts.
            if (fs1.CanSeek && fs2.CanSeek && fs1.Length != fs2.Length) return false;
            byte[] buffer1 = new byte[8];
            byte[] buffer2 = new byte[8];
            bool moreToRead;
            do
            {
                // Reads up to eight bytes without throwing at end of stream. Two 20-byte streams
                // are read as 8, 8 and then 4 bytes, and the loop stops after the short read.
                // Bytes beyond a short read are left over from the previous chunk, and those
                // already matched. Two empty streams compare as identical.
                var len1 = fs1.ReadAtLeast(buffer1, 8, false);
                var len2 = fs2.ReadAtLeast(buffer2, 8, false);
                if (len1 != len2 || BitConverter.ToInt64(buffer1, 0) != BitConverter.ToInt64(buffer2, 0))
                {
                    return false;
                }
                moreToRead = len1 == 8 && len2 == 8;
            } while ( moreToRead);
            return true;
        }

        public static bool IsFileIdentical(string path1, string path2)
        {
            var fi1 = new System.IO.FileInfo(path1);
            var fi2 = new System.IO.FileInfo(path2);
            // Both files are opened read-only and closed after the comparison. A missing file
            // throws from OpenRead.
            using (var fs1 = fi1.OpenRead())
            {
                using (var fs2 = fi2.OpenRead())
                {
                    return Utils.IsStreamIdentical(fs1, fs2);
                }
            }
        }

        public static void InitCUIForTest()
        {
            // Sets up CUI host services and deterministic IDs for test runs. It must run before
            // any CustomizationSection is loaded in a test.
            CustomizationSection.HostServices = new CUIHostServices();
            UIDTable.GenerateNonRandomIDs = true ;
        }

        public static bool CheckCUIXForUserUpdate(string fileName)
        {
            CustomizationSection cui = new CustomizationSection(fileName);
            if (cui != null)
            {
                // True when any element found by RibbonHelper.RecurseCUIElements has a revision
                // with a UserVersion above zero.
                if (RibbonHelper.RecurseCUIElements(cui, x => (x.Revision != null && x.Revision.UserVersion > 0), true).Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        public static RegistryKey OpenRegistry(string keyPath, bool forWrite = false, bool isHKLM = false)
        {
            // An empty key path yields null. Otherwise the key is opened under HKCU, or under HKLM
            // if isHKLM is set. When it is missing and forWrite is set, it is created; a missing
            // key opened read-only gives null. The caller owns and must dispose the returned key.
            if (string.IsNullOrEmpty(keyPath))
            {
                return null;
            }

            RegistryKey keyRoot = null;
            if (!isHKLM)
            {
                keyRoot = Registry.CurrentUser.OpenSubKey(keyPath, forWrite);
                if (keyRoot == null && forWrite)
                {
                    keyRoot = Registry.CurrentUser.CreateSubKey(keyPath);
                }
            }
            else
            {
                keyRoot = Registry.LocalMachine.OpenSubKey(keyPath, forWrite);
                if (keyRoot == null && forWrite)
                {
                    keyRoot = Registry.LocalMachine.CreateSubKey(keyPath);
                }
            }

            return keyRoot;
        }

        public struct RegistryKeyParts
        {
            public string Root { get; set; }
            public string ProdID { get; set; }
            public string ProdShortName { get; set; }
            public string Lang { get; set; }
            public string AutoCADProdID { get; set; }
        }

        /// <summary>
        /// With no key given, the host's user product root key is used.
        /// </summary>
        public static RegistryKeyParts? SplitProductRegistryKey(string key = null)
        {
            var regKey = string.IsNullOrEmpty(key) ? HostApplicationServices.Current.UserRegistryProductRootKey : key;
            // Matching runs right to left, so Root takes everything before the last backslash.
            // ProdID takes word characters and hyphens, and Lang takes an optional ":digits"
            // suffix. Thus "A\B\X-5004:409" gives Root "A\B", ProdID "X-5004" and Lang "409". Lang
            // is empty when there is no colon part.
            if (!string.IsNullOrEmpty(regKey) && System.Text.RegularExpressions.Regex.Match(regKey, @"(?<Root>.+)\\(?<ProdID>[\w\-]+)(:(?<Lang>\d+))*", System.Text.RegularExpressions.RegexOptions.RightToLeft) is System.Text.RegularExpressions.Match match && match.Success)
            {
                var re = new System.Text.RegularExpressions.Regex(@"(\d\d\d)$");
                // Replaces the last three digits of ProdID with "101", so "X-5004" gives "X-5101".
                // An ID that does not end in three digits stays unchanged.
                string autocadProdID = re.Replace(match.Groups["ProdID"].Value, "101");
                var result = new RegistryKeyParts()
                {
                    Root = match.Groups["Root"].Value,
                    ProdID = match.Groups["ProdID"].Value,
#pragma warning disable CS8602 // Dereference of a possibly null reference.
                    ProdShortName = match.Groups["ProdID"].Value.Split('-')[0],
#pragma warning restore CS8602 // Dereference of a possibly null reference.
                    Lang = match.Groups["Lang"].Value,
                    AutoCADProdID = autocadProdID
                };

                return result;
            }
            return null;
        }

        public static string GetRootProductName()
        {
            var prodInfoRes = Utils.SplitProductRegistryKey(null);
            if (prodInfoRes != null && prodInfoRes.HasValue)
            {
                // Returns the short name in lower case, or null when the key does not match.
                return prodInfoRes.Value.ProdShortName.ToLower();
            }
            return null;
        }

        public static System.Globalization.CultureInfo GetCurrentLocale()
        {
            // Builds the culture from the product LCID, with user overrides enabled.
            return new System.Globalization.CultureInfo(SystemObjects.DynamicLinker.ProductLcid, true);
        }

        public static bool IsVanillaAutoCAD()
        {
            var userDataProd = UserData.GetProductName();
            // True only when the native product name, lower-cased, equals the root product name.
            // It is false when either name is null.
            return userDataProd?.ToLower().Equals(GetRootProductName()) ?? false;
        }
    }
}
