using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.Runtime;

using Microsoft.Win32;

using RegistryKey = Autodesk.AutoCAD.Runtime.RegistryKey;

namespace Autodesk.AutoCAD.AcSeamless
{
	/// <summary>
	/// Reads and writes per-product update revisions in HKCU. From them it decides which highlights
	/// to show and whether Updater applies or rolls back tasks.
	/// </summary>
	class Updates
	{
		private const string UPDATES_PREV_REV_KEY = "PreviousRevision";
		private const string UPDATES_CURR_REV_KEY = "CurrentRevision";
		private const string UPDATES_IS_FIRST_UPDATE = "IsFirstUpdate";
		private const string UPDATES_LAST_UPDATE_DATETIME = "LastUpdate";
		private const string UPDATES_VISITED_TABS = "VisitedTabs";

		internal const string UPDATESFOLDER = "Update";

		public List<HighlightItem> HighlightItems { get; set; }
		public bool IsFirstUpdate { get; set; }
		public bool FirstUpdateShown { get; set; }
		public bool UpdatePresent { get; set; }
		public bool NewUpdatePresent { get; set; }
		public int SessionCount { get; set; }
		// This is read at startup.  It is separate from FirstRunDone because if account authentication
		//	failed at that startup, no settings will be migrated by the end of the FirstRun, so we can't reveal a dependent UI then or ever (Controlbar.xml).
		//	This flag will be true if settings have been migrated before or if local (offline) settings migration has already happened.
		public bool UserFirstRunDone { get; set; }
		// The primary install populates the Acad8Seamless registry while there can be multiple other installs that also
		//	need to process Acad8Seamless-formatted registry content.  We'll flag those cases and only process a subset
		//	of those registry entries (ones already written to the registry).  Otherwise, the user would see the first run
		//	experience for every Autodesk product, which is their way of saying that their sync settings migration has failed and they
		//	need to take some action to resolve that.
		public bool IsSecondaryInstall { get; set; }
		/// <summary>
		/// Reads as false and ignores writes while no SeamlessObj exists.
		/// </summary>
		public static bool CurrentUserFirstRunDone {
			get {
				return AcSeamless.SeamlessObj != null && AcSeamless.SeamlessObj.ProductUpdateInfo.UserFirstRunDone;
			}
			set {
				if (AcSeamless.SeamlessObj != null)
					AcSeamless.SeamlessObj.ProductUpdateInfo.UserFirstRunDone = value;
			}
		}

		public Dictionary<string, PerProductUpdateState> ProductUpdateStates { get; set; } = [];

		/// <summary>
		/// Order matters here. IsSecondaryInstall and UserFirstRunDone must be known before
		/// InitPerProductRegistry reads them. Highlights need ProdInfo, which is attached only
		/// after each product's state exists.
		/// </summary>
		public Updates()
		{
			IsSecondaryInstall = NativeMethods.UserData.acudIsSecondaryInstall();
			InitPerLanguageRegistry();
			ServicePackInfo servicePackInfo = new ServicePackInfo();
			List<ProductInfo> productInfoList = servicePackInfo.getProductInfo();
			foreach (ProductInfo prodInfo in productInfoList)
			{
				Logger.Log(Logger.Level.Always, $"[Registry] ServicePack Name: \"{prodInfo.name}\" Update Version: {prodInfo.update}");

				// Don't process a product at all if we don't even have a registry path for it
				if (prodInfo.update != null && !string.IsNullOrEmpty(prodInfo.productRootKey))
				{
					InitPerProductRegistry(prodInfo.productRootKey, (uint)prodInfo.update);
					// InitPerProductRegistry can return without adding an entry, when the HKCU
					// path or the product key cannot be parsed.
					if (!string.IsNullOrEmpty(prodInfo.productRootKey) && ProductUpdateStates.ContainsKey(prodInfo.productRootKey))
					{
						// Remember entries are structs, so get them out, modify them, and update the tree since reference is not used here
						PerProductUpdateState prog = ProductUpdateStates[prodInfo.productRootKey];
						prog.ProdInfo = prodInfo;
						ProductUpdateStates[prodInfo.productRootKey] = prog;
						Logger.Log(Logger.Level.Info, $"Previous Version:{prog.UpdatesPrevRevValue} Current Version:{prog.UpdatesCurrRevValue}");
					}
				}
			}
			InitHighlightsList();
			// A revision bump only counts as a new update when at least one highlight item fell in
			// its range.
			NewUpdatePresent = UpdatePresent && NewUpdatePresent;
			RibbonUtilContent.NewHighlightsAvaliable = FirstUpdateShown || (IsFirstUpdate && UpdatePresent);
			InitProfileInfo();
		}

		/// <summary>
		/// Collects highlight items for every product that has a highlights file, then persists the
		/// revisions that InitPerProductRegistry computed.
		/// </summary>
		private void InitHighlightsList()
		{
			Logger.Log(Logger.Level.Info, "Initializing Highlights...");
			HighlightItems = [];
			foreach (var stateEntry in ProductUpdateStates)
			{
				PerProductUpdateState state = stateEntry.Value;
				if (state.ProdInfo != null && !string.IsNullOrWhiteSpace(state.ProdInfo.highlightsFile))
				{
					Logger.Log(Logger.Level.Verbose, $"{state.ProdInfo.name} PrevVer{state.UpdatesPrevRevValue} CurrVer{state.UpdatesCurrRevValue}");
					bool anyNew = false;
					try
					{
						HighlightList highlightList = HighlightList.LoadXML(state.ProdInfo.highlightsFile);
						if (highlightList != null)
						{
							// The range is exclusive of prev and inclusive of curr. For example,
							// prev 2 and curr 4 selects items of versions 3 and 4. A null revision
							// counts as 0.
							foreach (HighlightItem item in from item in highlightList.Items
														   where item.UpdateVersion > (state.UpdatesPrevRevValue ?? 0) && item.UpdateVersion <= (state.UpdatesCurrRevValue ?? 0)
														   select item)
							{
								if (!anyNew)
								{
									// UpdatePresent is only ever set here, never cleared.
									UpdatePresent = true;
								}
								anyNew = true;
								HighlightItems.Add(item);
								Logger.Log(Logger.Level.Debug, $"Adding HighlightItem - ID {item.Id} | {item.ElementID} | {item.HelpID} - Version {item.UpdateVersion}");
							}
						}
					}
					catch (Exception e)
					{
						Logger.LogAndAssert(Logger.Level.Info, "HighlightFeaturedUpdates exception: " + e);
					}

					// update the registry with new values
					if (state.UpdateRegistry)
					{
						string productUpdateRootKeyHKCU = GetProductUpdateHKCU(state.ProdInfo.productRootKey);
						if (productUpdateRootKeyHKCU == null)
							continue;
						// Specific to the product that's set of Highlights
						using (RegistryKey currKey = Utils.OpenRegistry(productUpdateRootKeyHKCU, true))
						{
							if (currKey == null)
								continue;
							// If all updates with notifications have been reset, then basically there are no new updates to show so
							//	treat all updates as the first one next time.  This is done so a new install of an incremental patch
							//	will not show all the highlights we never wanted to show the user and will not show the first update
							//	highlight experience.
							if (state.IsFirstHighlight && !anyNew)
							{
								// state is a copy of the dictionary entry. This adjustment reaches
								// the registry but not ProductUpdateStates.
								state.UpdatesPrevRevValue = state.UpdatesCurrRevValue;
								state.IsFirstHighlight = false;
							}
							currKey.SetValue(UPDATES_PREV_REV_KEY, state.UpdatesPrevRevValue);
							currKey.SetValue(UPDATES_CURR_REV_KEY, state.UpdatesCurrRevValue);
							currKey.SetValue(UPDATES_IS_FIRST_UPDATE, state.IsFirstHighlight);
						}

						using (RegistryKey currKey = Utils.OpenRegistry(GetCurrentProfileKey(), true))
						{
							Utils.RegistryKeyParts? rootKeyParts = Utils.SplitProductRegistryKey(state.ProdInfo.productRootKey);
							if (!rootKeyParts.HasValue)
							{
								Logger.LogAndAssert(Logger.Level.Info, "Unable to parse product registry key: " + state.ProdInfo.productRootKey);
								continue;
							}
							if (currKey == null)
								continue;
							// InitPerProductRegistry prefers this per-profile value over the
							// Updates key's CurrentRevision.
							currKey.SetValue("CurrentRevision[" + rootKeyParts.Value.ProdID + "]", state.UpdatesCurrRevValue);
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds the state for one product from HKCU. It yields one of four cases: stored values,
		/// first-run or secondary defaults, zeroed values for a new user, or a missing-value
		/// fallback. It then compares the stored current revision with the installed one
		/// (currUpdateRev).
		/// </summary>
		private void InitPerProductRegistry(string rootKeyStr, uint currUpdateRev)
		{
			string productUpdateRootKeyHKCU = GetProductUpdateHKCU(rootKeyStr);
			if (productUpdateRootKeyHKCU == null)
				return;
			PerProductUpdateState perProductState = new PerProductUpdateState
			{
				DoMerge = true
			};
			using (RegistryKey key = Utils.OpenRegistry(productUpdateRootKeyHKCU, false))
			{
				bool readState = false;
				if (key != null)
				{
					object objPrevRev = key.GetValue(UPDATES_PREV_REV_KEY);
					object objCurrRev = key.GetValue(UPDATES_CURR_REV_KEY);
					if (objPrevRev != null && objCurrRev != null)
					{
						// For products with profiles, it's impacted by the current profile so need to fetch that too
						using RegistryKey profileKey = Utils.OpenRegistry(GetCurrentProfileKey(), false);
						Utils.RegistryKeyParts? rootKeyParts = Utils.SplitProductRegistryKey(rootKeyStr);
						if (!rootKeyParts.HasValue)
						{
							Logger.LogAndAssert(Logger.Level.Info, "Unable to parse product registry key: " + rootKeyStr);
							// Returning here adds no state for this product.
							return;
						}
						// In the xml case, if there is a CurrentRevision for any of the profiles, then we'll
						//	get the right content below.  For CurrentRevision, non-OEM installs will write
						//	actual minor revision numbers, while OEMs will use normalized servicepack values.
						string currVerKey = profileKey.GetValue("CurrentRevision[" + rootKeyParts.Value.ProdID + "]", 0) as string;
						object objIsFirstUpdate = key.GetValue(UPDATES_IS_FIRST_UPDATE);
						object objLastUpdate = key.GetValue(UPDATES_LAST_UPDATE_DATETIME);
						object objVisitedTabs = key.GetValue(UPDATES_VISITED_TABS, null);
						try
						{
							if (objPrevRev != null)
								perProductState.UpdatesPrevRevValue = Convert.ToUInt32(objPrevRev);
							if (objCurrRev != null)
								perProductState.UpdatesCurrRevValue = Convert.ToUInt32(currVerKey ?? objCurrRev);
							perProductState.IsFirstHighlight = (objIsFirstUpdate != null ? Convert.ToBoolean(objIsFirstUpdate) : false);
							if (objLastUpdate != null)
								perProductState.LastUpdate = DateTime.Parse((string)objLastUpdate);
							if (objVisitedTabs != null)
								perProductState.VisitedTabs = (byte[])objVisitedTabs;
						}
						catch (Exception e) when (e is FormatException || e is OverflowException)
						{
							// Revisions parsed before the failure keep their values. A null one is
							// filled in by the fallback below.
							perProductState.IsFirstHighlight = false;
							// The continuing flow will set up the correct starting values for prevRevValue and currRevValue
						}
						readState = true;
					}
				}
				else
				{
					// Primary OEM is the first one to install after the installer is updated, so it would write
					//	the first-time install values then.  Secondary installs might produce the value a bit
					//	earlier in HKLM than it'll be in HKCU for this product, but that only matters if the
					//	user has really seconday installs (e.g. OEM install into JTP basewithtemplates,
					//	instead of as an overlay into JTPBase installation).
					if (IsSecondaryInstall || !UserFirstRunDone)
					{
						readState = true;
						perProductState.IsFirstHighlight = false;
						perProductState.UpdatesPrevRevValue = currUpdateRev;
						perProductState.UpdatesCurrRevValue = currUpdateRev;
						perProductState.VisitedTabs = null;
						// Secondary installs for this OEM installation simply preserve the registry written
						//	by the primary installation and have no updates implied (like a primary that hasn't
						//	had any updates at all ever).  The only exception is if this is a first run, then
						//	we produce the initial values now for the primary installation to use below.
						if (UserFirstRunDone)
							perProductState.DoMerge = false;
						// Whether we have a primary, secondary, or first run, we need to set the minor version
						//	registry contents in HKCU\Updates\<orderkey>.
						perProductState.UpdateRegistry = true;
					}
					if (!readState)
					{
						perProductState.IsFirstHighlight = true;
						// A new user on a primary install starts at 0/0. For example, with an
						// installed revision of 5, the upgrade branch below makes this prev 0 and
						// curr 5, which selects highlights 1 through 5.
						perProductState.UpdatesPrevRevValue = 0;
						perProductState.UpdatesCurrRevValue = 0;
						perProductState.LastUpdate = new DateTime();
						perProductState.VisitedTabs = null;
					}
				}
			}

			// This is overwritten for each product, so apart from the assignment in the upgrade
			// branch, the last product processed decides it.
			IsFirstUpdate = perProductState.IsFirstHighlight;
			// This is reached when the key exists but a revision value is missing, or a revision
			// did not parse.
			if (perProductState.UpdatesPrevRevValue == null || perProductState.UpdatesCurrRevValue == null)
			{
				// This will have to be executed by OEMs at least when their products are nested-installed into JTPBase
				perProductState.UpdatesPrevRevValue = currUpdateRev;
				perProductState.UpdatesCurrRevValue = currUpdateRev;
				perProductState.IsFirstHighlight = false;
				perProductState.UpdateRegistry = true;
			}
			else
			{
				// Example: stored 3/3 with revision 5 installed becomes 3/5 and counts as the
				// first update. Stored 2/3 instead sets FirstUpdateShown and also becomes 3/5.
				if (perProductState.UpdatesCurrRevValue < currUpdateRev)
				{
					// Show update highlights
					if (perProductState.UpdatesCurrRevValue == perProductState.UpdatesPrevRevValue)
					{
						perProductState.IsFirstHighlight = true;
						IsFirstUpdate = true;
					}
					else
					{
						FirstUpdateShown = true;
						perProductState.IsFirstHighlight = false;
					}
					perProductState.UpdatesPrevRevValue = perProductState.UpdatesCurrRevValue;
					perProductState.UpdatesCurrRevValue = currUpdateRev;
					perProductState.UpdateRegistry = true;
					NewUpdatePresent = true;
					// The last-update time is written right away, while the revisions are written
					// later in InitHighlightsList.
					using (RegistryKey key = Utils.OpenRegistry(productUpdateRootKeyHKCU, true))
					{
						if (key != null)
						{
							perProductState.LastUpdate = DateTime.Now;
							key.SetValue(UPDATES_LAST_UPDATE_DATETIME, perProductState.LastUpdate.ToString());
						}
					}
				}
				else if (perProductState.UpdatesCurrRevValue > currUpdateRev)
				{
					// Rollback detected
					perProductState.UpdatesPrevRevValue = perProductState.UpdatesCurrRevValue;
					// Example: stored curr 5 with revision 3 installed becomes prev 5, curr 3.
					// Updater.Run then sees curVer < prevVer and removes the version-5 tasks.
					perProductState.UpdatesCurrRevValue = currUpdateRev;
					perProductState.UpdateRegistry = true;
					perProductState.IsFirstHighlight = false;
				}
				else
				{
					// Primary (Products) || not first run (OEMProducts)
					if (!IsFirstUpdate &&
						perProductState.UpdatesCurrRevValue > perProductState.UpdatesPrevRevValue)
					{
						FirstUpdateShown = true;
					}
					// With no revision change, the registry is rewritten only for secondary
					// installs or first runs.
					perProductState.UpdateRegistry = IsSecondaryInstall || !UserFirstRunDone;
					perProductState.IsFirstHighlight = false;
				}
			}
			if (rootKeyStr != null)
			{
				// The first state registered for a root key is kept, and later ones are ignored.
				if (!ProductUpdateStates.ContainsKey(rootKeyStr))
				{
					ProductUpdateStates.Add(rootKeyStr, perProductState);
				}
			}
		}

		/// <summary>
		/// A SessionStartCount above 1 marks the user's first run as done. A missing value converts
		/// to 0, and any exception leaves the defaults of 0 and false.
		/// </summary>
		private void InitPerLanguageRegistry()
		{
			try
			{
				string productRootKey = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.UserRegistryProductRootKey;
				if (!string.IsNullOrEmpty(productRootKey))
				{
					using (RegistryKey miniDumpKey = Utils.OpenRegistry(productRootKey + "\\MiniDump", false))
					{
						if (miniDumpKey != null)
						{
							// Note, this registry setting denotes the session after which the settings were migrated in HKCU.  But
							// we check for whether an account exists when we write settings.  If that wasn't successful, another session _will_
							// take place and the HKCU will be written at that point.
							SessionCount = Convert.ToInt32(miniDumpKey.GetValue("SessionStartCount"));
							UserFirstRunDone = (SessionCount > 1);
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		private void InitProfileInfo()
		{
			Logger.Log(Logger.Level.Always, "[Profile] Initializing...");
			// Matches subkeys of the form ProdID:Lang, where Lang is hex. For example, ":409"
			// gives LanguageCode 1033.
			var langRegex = new Regex(@"(?<ProdID>[\w\-]+):(?<Lang>[A-Fa-f0-9]+)", RegexOptions.None);
			// The keys are copied because the dictionary entry is reassigned at the end of each
			// iteration.
			foreach (string key in ProductUpdateStates.Keys.ToList())
			{
				Utils.RegistryKeyParts? rootKeyParts = Utils.SplitProductRegistryKey(key);
				if (rootKeyParts != null)
				{
					try
					{
						PerProductUpdateState state = ProductUpdateStates[key];
						state.ProfileInfo = [];
						using (RegistryKey plist = Utils.OpenRegistry(rootKeyParts.Value.Root))
						{
							foreach (string subKeyName in plist.GetSubKeyNames())
							{
								Match m = langRegex.Match(subKeyName);
								if (m.Success)
								{
									// This is an ordinal prefix test, so any subkey whose name
									// begins with this ProdID is accepted.
									if (subKeyName.StartsWith(rootKeyParts.Value.ProdID, StringComparison.Ordinal))
									{
										using (RegistryKey regChildKey = plist.OpenSubKey(subKeyName))
										{
											if (regChildKey == null)
												continue;
											using (RegistryKey profileKey = regChildKey.OpenSubKey("Profiles"))
											{
												if (profileKey == null)
													continue;
												foreach (string profileName in profileKey.GetSubKeyNames())
												{
													// Not all profiles have this value set
													bool? pureAcad = null;
													using (RegistryKey genCfgProfKey = profileKey.OpenSubKey(profileName))
													{
														object pureAcadStatus = genCfgProfKey.GetValue("IsPureAcadProfile");
														if (pureAcadStatus != null)
															pureAcad = ((Int32)pureAcadStatus > 0);
													}
													using (RegistryKey genCfgProfKey = profileKey.OpenSubKey(profileName + "\\General Configuration"))
													{
														// Profiles without a General Configuration subkey
														// are skipped.
														if (genCfgProfKey == null)
															continue;
														string menuFile = (string)genCfgProfKey.GetValue("MenuFile");
														state.ProfileInfo.Add(new ProfileData
														{
															LanguageCode = int.Parse(m.Groups["Lang"].Value, NumberStyles.HexNumber),
															MenuFile = menuFile,
															Name = profileName,
															IsAutoCADProfile = pureAcad,
														});
														Logger.Log(Logger.Level.Info, $"Profile {profileName}, MenuFile {menuFile}, IsAutoCADProfile {pureAcad}");
													}
												}
											}
										}
									}
								}
							}
						}
						// If an exception is thrown before this line, the entry is not written
						// back and keeps its earlier ProfileInfo.
						ProductUpdateStates[key] = state;
					}
					catch (Exception)
					{
					}
				}
			}
		}

		///////////////////////////
		// Utility Methods
		///////////////////////////
		private static string GetProductUpdateHKCU(string registryRootKey)
		{
			// Returns Root\Update\ProdID for the given key. Returns null if either that key or the
			// current product's key cannot be split.
			Utils.RegistryKeyParts? updateRootKeyParts = Utils.SplitProductRegistryKey(registryRootKey);
			Utils.RegistryKeyParts? currKeyParts = Utils.SplitProductRegistryKey();
			if (updateRootKeyParts.HasValue && currKeyParts.HasValue)
				return $"{updateRootKeyParts.Value.Root}\\{UPDATESFOLDER}\\{updateRootKeyParts.Value.ProdID}";
			return null;
		}

		private static string GetCurrentProfileKey()
		{
			string profilePath = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.UserRegistryProductRootKey + "\\Profiles";
			using RegistryKey key = Utils.OpenRegistry(profilePath);
			if (key == null)
				return null;
			// The default value of the Profiles key names the current profile. Returns null when
			// the Profiles key is missing.
			object currProfile = key.GetValue("");
			return $"{profilePath}\\{currProfile.ToString()}";
		}

		// Returns the update state of the base product.
		// This is a simple and easily broken implementation of a mapping from current product's Updates key to the base product's.
		// It hard-codes our knowledge of the registry structure and current product IDs.
		public static PerProductUpdateState? BaseProductUpdateState
		{
			get
			{
				if (AcSeamless.SeamlessObj is null) {
					return null;
				}

				Utils.RegistryKeyParts? baseProdKeyParts = Utils.SplitProductRegistryKey();
				if (baseProdKeyParts.HasValue)
				{
					// Looked up under the current root with AutoCADProdID, rather than the current
					// ProdID.
					var key = $"{baseProdKeyParts.Value.Root}\\{baseProdKeyParts.Value.AutoCADProdID}";
					if (AcSeamless.SeamlessObj.ProductUpdateInfo.ProductUpdateStates.TryGetValue(key, out var value))
					{
						return value;
					}
				}
				return null;
			}
		}

		public static PerProductUpdateState? CurrentProductUpdateState
		{
			get
			{
				if (AcSeamless.SeamlessObj is null) {
					return null;
				}

				Utils.RegistryKeyParts? productKeyParts = Utils.SplitProductRegistryKey();
				if (productKeyParts.HasValue)
				{
					var key = $"{productKeyParts.Value.Root}\\{productKeyParts.Value.ProdID}";
					if (AcSeamless.SeamlessObj.ProductUpdateInfo.ProductUpdateStates.TryGetValue(key, out var value))
					{
						return value;
					}
				}
				return null;
			}
			set
			{
				if (AcSeamless.SeamlessObj is null) {
					return;
				}

				// The setter only replaces an existing entry and never adds one.
				if (!value.HasValue) {
					return;
				}

				Utils.RegistryKeyParts? productKeyParts = Utils.SplitProductRegistryKey();
				if (productKeyParts.HasValue)
				{
					var key = $"{productKeyParts.Value.Root}\\{productKeyParts.Value.ProdID}";
					var dict = AcSeamless.SeamlessObj.ProductUpdateInfo.ProductUpdateStates;
					if (dict.ContainsKey(key))
					{
						dict[key] = value.Value;
					}
				}
			}
		}

		public static string CurrentProductUpdateRegistryKey
		{
			get
			{
				try
				{
					// With no current state, .Value throws, and the catch turns that into null.
					PerProductUpdateState state = CurrentProductUpdateState.Value;
					return GetProductUpdateHKCU(state.ProdInfo.productRootKey);
				}
				catch
				{
				}
				return null;
			}
		}

		/// <summary>
		/// Returns false at the first step that fails. Only a full pass writes VisitedTabs as a
		/// binary value.
		/// </summary>
		public static bool CommitSerialization()
		{
			if (!BadgeAnimationsManager.SerializeVisitedTabs())
			{
				return false;
			}
			if (!CurrentProductUpdateState.HasValue)
			{
				return false;
			}
			var state = CurrentProductUpdateState.Value;
			if (ProductRootKey is null) {
				return false;
			}

			var productUpdateRootKeyHKCU = GetProductUpdateHKCU(ProductRootKey);
			if (productUpdateRootKeyHKCU is null) {
				return false;
			}
			using RegistryKey key = Utils.OpenRegistry(productUpdateRootKeyHKCU, true);
			if (key is null) {
				return false;
			}
			key.SetValue(UPDATES_VISITED_TABS, state.VisitedTabs, RegistryValueKind.Binary);

			return true;
		}

		public static string ProductRootKey
		{
			get
			{
				Utils.RegistryKeyParts? productKeyParts = Utils.SplitProductRegistryKey();
				if (productKeyParts != null)
				{
					return $"{productKeyParts.Value.Root}\\{productKeyParts.Value.ProdID}";
				}
				return null;
			}
		}

		private static string GetBaseProductHKCU()
		{
			try
			{
				Utils.RegistryKeyParts? productKeyParts = Utils.SplitProductRegistryKey();
				if (productKeyParts != null)
				{
					return $"{productKeyParts.Value.Root}\\{productKeyParts.Value.ProdID}\\{UPDATESFOLDER}";
				}
			}
			catch (Exception)
			{
			}
			return null;
		}

		// This struct should be named PerInstallationState because it's NOT PER PRODUCT (NOR PER PROFILE) but
		// there's no way to change that now without breaking .NET APIs (other than creating new ones to replace them).
		public struct PerProductUpdateState
		{
			public bool UpdateRegistry { get; set; }
			public bool IsFirstHighlight { get; set; }
			public uint? UpdatesPrevRevValue { get; set; }
			public uint? UpdatesCurrRevValue { get; set; }
			public ProductInfo ProdInfo { get; set; }
			public List<ProfileData> ProfileInfo { get; set; }
			public byte[] VisitedTabs { get; set; }
			public DateTime? LastUpdate { get; set; }
			public bool DoMerge { get; set; }

			public override bool Equals(object obj)
			{
				// Equality uses only ProdInfo.productRootKey, so revisions and flags are ignored.
				// Two states with no ProdInfo compare equal.
				return (obj is PerProductUpdateState) ? ProdInfo?.productRootKey == ((PerProductUpdateState)obj).ProdInfo?.productRootKey : false;
			}

			public override int GetHashCode()
			{
				return ProdInfo.productRootKey.GetHashCode();
			}
		}

		public struct ProfileData
		{
			public int LanguageCode { get; set; }
			public string Name { get; set; }
			public string MenuFile { get; set; }
			public bool? IsAutoCADProfile { get; set; }
		}
	}
}
