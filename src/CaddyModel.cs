/*
 * Holds the in-memory note definitions and colour rules, split into active and inactive observable
 * lists plus a combined list, and keeps GlobalController's shared copies in step whenever they
 * change. The constructor loads settings, definitions, word mappings, colour rules, databases and
 * tags in that order, then starts a background definition backup. Note taking runs on a NoteTaker
 * that is built on a thread-pool thread. Stopping discards the NoteTaker and rebuilds the player
 * library, and starting builds a fresh one from the current settings. NoteTaker events are relayed
 * outward through the model's own events, and file writes are skipped when the definition folder
 * is empty or a drive root.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

using RennoRio.Business;
using RennoRio.Business.Database;

using System.Drawing;

using System.Windows;

using System.Security.Cryptography;

using RennoRio.Business.ServiceReference1;

using System.Reflection;

namespace NoteCaddy.Business {
	/// <summary>
	/// HeroTableNotes, PlayerNotes and SessionNotes receive this instance in the constructor and
	/// call back into it.
	/// </summary>
	public class CaddyModel {

		/// <summary>
		/// Descriptions of colour rules deactivated by FindBrokenDefinitions; null until it first
		/// runs, which StartMainNoteTaking and GetSeekProcessor use as the signal to run it.
		/// </summary>
		public List<string> BrokenColorDefinitions;
		/// <summary>
		/// Names of composite definitions deactivated by FindBrokenDefinitions; null until it first
		/// runs.
		/// </summary>
		public List<string> BrokenNoteDefinitions;

		public WordMappings WordMappings { get; set; }
		/// <summary>
		/// Active and inactive lists are the views bound to the UI; AllNoteDefinitions holds both
		/// after loading, and the methods below keep the three lists in step by hand.
		/// </summary>
		public ObservableCollection<ReadDescription> ActiveNoteDefinitions { get; private set; }
		public ObservableCollection<ReadDescription> InactiveNoteDefinitions { get; private set; }
		public List<ReadDescription> AllNoteDefinitions { get; private set; }

		public ObservableCollection<ColorDefinition> ActiveColorDefinitions { get; private set; }
		public ObservableCollection<ColorDefinition> InactiveColorDefinitions { get; private set; }

		public ColorManager ColorManager { get; set; }

		public CyborgNotes CyborgNotes { get; set; }

		public object CaddyReport { get; set; }
		public bool IsEmbedded { get; set; }
		public bool IsCaddyReportManuallyClosed { get; set; }


		public NoteFormatter NoteFormatter { get; set; }
		public TagCollection TagCollection { get; set; }

		private List<AbstractPostgre> databases;

		/// <summary>
		/// Replacing the list stops any running note taker, pulls definition metrics from the first
		/// database, empties the shared player library and publishes the list to GlobalController;
		/// the value must not be null because its Count is read.
		/// </summary>
		public List<AbstractPostgre> Databases {
			get { return databases; }
			set {
				databases = value;
				// The stop is queued to the thread pool, so the old NoteTaker may still be running
				// for a short time after the setter returns.
				if (NoteTaker != null) StopAllNoteTaking(false);
				if (databases.Count > 0) databases[0].UpdateDefinitionMetricsFromDatabase(AllNoteDefinitions);
				RennoRio.Business.GlobalController.PlayerLibrary.Clear();
				GlobalController.Databases = databases;
			}
		}

		/// <summary>
		/// Cached licence key, filled on demand by HM2LicenseKey.
		/// </summary>
		private string hm2LicenseKey;

		public CaddySettings Settings { get; set; }
		public string OutputPath { get; set; }
		public NoteTaker NoteTaker { get; set; }

		public string DefinitionPath { get; private set; }
		public string AppDataPath { get; private set; }

		/// <summary>
		/// Location of HEM popups - GlobalController.HemPopupsLocation.
		/// Setting it re-adds all active definitions to the popups.
		/// </summary>
		public string HemPopupsLocation {
			get { return GlobalController.HemPopupsLocation; }
			set {
				GlobalController.HemPopupsLocation = value;
				RestoreCaddyPopups();
			}
		}

		/// <summary>
		/// A fixed list of GUID strings, built anew on every read.
		/// </summary>
		public List<string> FreeDefinitions {
			get {
				return new List<string> { "1d80bb3e-b485-439d-bb2f-f8fce2dc6a62", "25982d67-68f5-40b3-9506-5a3f47e9419d", "57507479-616c-47f5-9725-c7e96e2c9819", "7d51938c-3683-4475-bea8-a8727a78f223", "fb83fdc8-0f97-4da2-a94d-5052205d9742", "3a2112e9-b886-4a06-a647-dee0736008a6", "140f8d0f-8b1c-4a0f-8c90-033cfb253e60" };
			}
		}

		/// <summary>
		/// Inner join with OrderedPrefixes, so a definition whose Category has no prefix entry is
		/// left out; the rest are sorted by prefix rank, then by name. For example, ranks A:0 and
		/// B:1 list all A definitions alphabetically before any B one.
		/// </summary>
		public List<ReadDescription> OrderedNoteDefinitions {
			get {
				var orderedReadDescriptions = from n in ActiveNoteDefinitions
											  join g in GlobalController.OrderedPrefixes on n.Category equals g.Key
											  orderby g.Value, n.Name
											  select n;

				return new List<ReadDescription>(orderedReadDescriptions);
			}
		}

		public Dictionary<int, Badge> BadgeMappings { get; set; }

		public bool IsSNGWizardRunning { get; set; }

		public PlayerLibrary PlayerLibrary { get { return GlobalController.PlayerLibrary; } }

		/// <summary>
		/// The key is asked of the host through licenseRequested. With no handler attached it
		/// becomes empty, and because an empty key is asked for again on every read, a handler
		/// attached later can still supply it.
		/// </summary>
		public string HM2LicenseKey {
			get {
				if (string.IsNullOrEmpty(hm2LicenseKey)) {
					if (licenseRequested != null) {
						LicenseRequestEventArgs request = new LicenseRequestEventArgs();
						licenseRequested(this, request);
						hm2LicenseKey = request.LicenseKey;
					} else {
						hm2LicenseKey = "";
					}
				}

				return hm2LicenseKey;
			}
		}

		private List<HM2Stat> hm2Stats;

		/// <summary>
		/// Unlike the key, an empty result is cached. The first read without a statsTypesRequested
		/// handler stores an empty list, and later handlers are never asked; a handler that leaves
		/// Stats null is asked again on the next read.
		/// </summary>
		public List<HM2Stat> HM2Stats {
			get {
				if (hm2Stats != null) return hm2Stats;

				if (statsTypesRequested != null) {
					HM2StatsRequestEventArgs request = new HM2StatsRequestEventArgs();
					statsTypesRequested(this, request);
					hm2Stats = request.Stats;
					return hm2Stats;
				}

				hm2Stats = new List<HM2Stat>();
				return hm2Stats;
			}
		}

		public bool IsGlobalSequencesLoaded { get; set; }

		public List<PlayerActionFilterCollection> PreflopGlobalSequences { get; set; }
		public List<PlayerActionFilterCollection> FlopGlobalSequences { get; set; }
		public List<PlayerActionFilterCollection> TurnGlobalSequences { get; set; }
		public List<PlayerActionFilterCollection> RiverGlobalSequences { get; set; }

		private bool isTerminated;

		/// <summary>
		/// The setter writes the termination log line whatever value is assigned.
		/// </summary>
		public bool IsTerminated {
			get { return isTerminated; }
			set {
				isTerminated = value;
				Logger.WriteLog("NoteCaddy terminated", true);
			}
		}

		public HeroTableNotes HeroTableNotes { get; private set; }

		public PlayerNotes PlayerNotes { get; private set; }

		public SessionNotes SessionNotes { get; private set; }

		#region For Events
		public event EventHandler<WizardRequestEventArgs> requestWizard;
		public event EventHandler<HM2StatValueRequestEventArgs> requestStatValue;
		public event EventHandler<DefinitionCreatedArgs> definitionCreated;
		public event EventHandler<DefinitionModifiedArgs> definitionModified;
		public event EventHandler<DefinitionInactivatedArgs> definitionInactivated;
		public event EventHandler<DefinitionActivatedArgs> definitionActivated;
		public event EventHandler<EventArgs> requestClearTasks;
		public event EventHandler<ReplayerRequestedEventArgs> replayerRequested;

		public event EventHandler<EventArgs> terminating;

		public event EventHandler<EventArgs> handProcessingStopped;

		public event EventHandler<EventArgs> notesReset;

		public event EventHandler<GlobalLogEventArgs> globalLogRequested;

		public event EventHandler<NotesFoundEventArgs> handProcessed;

		public event EventHandler<CaddyReportEventArgs> caddyReportItemReady;

		public event EventHandler<EventArgs> noteProcessStarted;

		public event EventHandler<LicenseRequestEventArgs> licenseRequested;

		public event EventHandler<HM2StatsRequestEventArgs> statsTypesRequested;
		#endregion

		#region Private Sync Objects
		/// <summary>
		/// loadLock serialises definition reloads and sequence rebuilds; lockStart makes sure that
		/// overlapping starts build only one NoteTaker.
		/// </summary>
		private object borgLock = new object();
		private object loadLock = new object();
		private object lockStart = new object();
		#endregion

		/// <summary>
		/// Everything runs inside one try block, so a failure at any step leaves the later steps
		/// undone and is only logged; the caller gets a partly built model rather than an
		/// exception.
		/// </summary>
		public CaddyModel(string definitionPath, string outputPath, bool isEmbedded, string password, string hm2LicenseKey = "") {
			try {
				// The password must be one of two fixed values; otherwise the exception is caught
				// below and nothing is initialised.
				if (!password.In("<LAUNCH_PASSWORD_1>", "<LAUNCH_PASSWORD_2>")) {
					throw new Exception("Object reference not set to an instance of an object.");
				}

				// Version logging is best effort; a missing assembly file is ignored.
				try {
					AssemblyName assemblyName = AssemblyName.GetAssemblyName("NoteCaddy.Contents.dll");
					Logger.WriteLog("Launching NoteCaddy " + assemblyName.Version.ToString(), true);
				} catch { }

				this.hm2LicenseKey = hm2LicenseKey;

				ActiveNoteDefinitions = new ObservableCollection<ReadDescription>();
				InactiveNoteDefinitions = new ObservableCollection<ReadDescription>();
				ActiveColorDefinitions = new ObservableCollection<ColorDefinition>();
				InactiveColorDefinitions = new ObservableCollection<ColorDefinition>();

				AllNoteDefinitions = new List<ReadDescription>();


				OutputPath = outputPath;
				DefinitionPath = definitionPath;
				// Strips the definitions folder segment, e.g. C:\Data\NoteCaddyDefinitions gives
				// C:\Data.
				AppDataPath = definitionPath.Replace("\\NoteCaddyDefinitions", "");
				GlobalController.OutputPath = outputPath;

				IsEmbedded = isEmbedded;

				// Logs from the previous session are removed at startup; failures such as a locked
				// file are ignored.
				try {
					if (File.Exists(OutputPath + "\\NoteCaddy error_log.txt")) {
						File.Delete(OutputPath + "\\NoteCaddy error_log.txt");
					}
				} catch { }

				try {
					if (File.Exists(OutputPath + "\\NoteCaddy LOG.txt")) File.Delete(OutputPath + "\\NoteCaddy LOG.txt");
				} catch { }

				if (isEmbedded) {
					GlobalController.ApplicationMode = ApplicationMode.embedded;
				} else {
					GlobalController.ApplicationMode = ApplicationMode.standAlone;
				}

				Settings = CaddySettings.Load();


				// Embedded mode always overrides these two settings before any NoteTaker reads
				// them.
				if (isEmbedded) {
					Settings.SortNotesByStreet = false;
					Settings.AddSpaceBetweenGroups = false;
				}

				// Order matters: LoadNoteMappings needs Settings for the formatter, and databases
				// come after definitions so the Databases setter can push metrics onto the loaded
				// definitions.
				LoadNoteDefinitions();
				LoadNoteMappings();
				LoadColorDefinitions();
				LoadDatabases();
				TagCollection = NoteCaddy.Business.TagCollection.LoadFromFile(OutputPath + "\\NoteCaddyTags.xml");

				if (Databases.Count > 0) Databases[0].UpdateDefinitionMetricsFromDatabase(AllNoteDefinitions);

				CyborgNotes = new CyborgNotes();

				// These helpers take the model itself, so they are created only once definitions
				// and databases exist.
				HeroTableNotes = new HeroTableNotes(this);
				PlayerNotes = new PlayerNotes(this);
				SessionNotes = new SessionNotes(this);

				// Embedded mode loads the badge images and forces logging off for this session.
				if (isEmbedded) {
					LoadBadges();
					Settings.EnableLogging = false;
					GlobalController.IsLogging = false;
				}

				GlobalController.globalLogRequested += new EventHandler<GlobalLogEventArgs>(GlobalController_globalLogRequested);

				// The backup runs on its own worker; the constructor does not wait for it.
				DefinitionBackup backup = new DefinitionBackup(DefinitionPath);

				backup.RunWorkerAsync();
			} catch (Exception e) {
				Logger.WriteError("Error in constructor: " + e.Message);
			}



		}



		/// <summary>
		/// Rebuilds all three definition lists from DefinitionPath. Binary pack definitions survive
		/// only if the licence service authorises their pack and the user's key passes the key
		/// check. Survivors are split by IsActive, and new categories are appended to the
		/// groupings. Global sequences are then rebuilt on the thread pool.
		/// </summary>
		public void LoadNoteDefinitions() {

			Dictionary<int, bool> licenseStatus;

			List<ReadDescription> loadedDefinitions;


			lock (loadLock) {
				ActiveNoteDefinitions.Clear();
				InactiveNoteDefinitions.Clear();
				AllNoteDefinitions.Clear();

				// Service answers are cached per PackID for this load only, so each pack is
				// queried once however many of its definitions are present.
				licenseStatus = new Dictionary<int, bool>();
				loadedDefinitions = ReadDescription.LoadReadsFromDirectory(DefinitionPath);

				// Composite definitions are dropped in stand-alone mode.
				if (!IsEmbedded) {
					foreach (ReadDescription rd in (from d in loadedDefinitions where (d.IsComposite) select d).ToList()) {
						loadedDefinitions.Remove(rd);
					}
				}

				// Walks backwards so that RemoveAt(i) does not shift entries that are still to be
				// visited.
				for (int i = loadedDefinitions.Count - 1; i >= 0; i--) {
					if (loadedDefinitions[i].IsBinary) {
						if (!licenseStatus.ContainsKey(loadedDefinitions[i].PackID)) {
							try {
								AuthUpdateSoapClient client = new AuthUpdateSoapClient();
								System.Net.ServicePointManager.Expect100Continue = false;
								licenseStatus.Add(loadedDefinitions[i].PackID,
												  client.AuthorizeCoachingPack(HM2LicenseKey, loadedDefinitions[i].PackID));
							} catch {
								licenseStatus.Add(loadedDefinitions[i].PackID, false);
							}
						}
					}

					bool remove = false;

					// A binary definition passes if its LicenseKeys contain the lower-cased,
					// trimmed user key, or if the user key is one of four fixed keys. Otherwise
					// the user key must match the first entry of LicenseKeys character by
					// character, ignoring case, for at least 40 characters. j holds the last
					// matching index: 40 matching characters give j = 39 and keep the definition,
					// while a mismatch at index 10 gives j = 9 and removes it.
					if (loadedDefinitions[i].IsBinary && !loadedDefinitions[i].LicenseKeys.Contains(HM2LicenseKey.ToLower().Trim())) {
						if (!HM2LicenseKey.In("<HM2_LICENSE_KEY_1>", "<HM2_LICENSE_KEY_2>", "<HM2_LICENSE_KEY_3>", "<HM2_LICENSE_KEY_4>")) {
							int j = -1;

							for (int k = 0; k < HM2LicenseKey.Trim().Length && k < loadedDefinitions[i].LicenseKeys[0].Length; k++) {
								if (HM2LicenseKey.ToLower().Trim()[k] != loadedDefinitions[i].LicenseKeys[0].ToLower()[k]) break;
								j = k;
							}

							if (j < 39) remove = true;
						}
					}

					// A binary definition is removed if the key check failed or its pack was not
					// authorised; non-binary definitions are always kept.
					if (remove || (loadedDefinitions[i].IsBinary && (!licenseStatus.ContainsKey(loadedDefinitions[i].PackID) || !licenseStatus[loadedDefinitions[i].PackID]))) loadedDefinitions.RemoveAt(i);
				}

				// GlobalController receives a separate list holding only the active definitions.
				GlobalController.NoteDefinitions = new List<ReadDescription>(from d in loadedDefinitions where d.IsActive select d);

				bool settingsSaveRequired = false;

				foreach (ReadDescription active in from d in loadedDefinitions where d.IsActive select d) {
					ActiveNoteDefinitions.Add(active);
					AllNoteDefinitions.Add(active);

					// Categories not yet in OrderedPrefixes are appended to Settings.Groupings and
					// given the next rank, so OrderedNoteDefinitions lists them last.
					int counter = GlobalController.OrderedPrefixes.Count;
					IEnumerable<string> existingCategories = GlobalController.OrderedPrefixes.Keys;

					if (existingCategories.Where(p => p == active.Category).Count() == 0) {
						Settings.Groupings = Settings.Groupings + ";" + active.Category;
						GlobalController.OrderedPrefixes.Add(active.Category, counter++);
						settingsSaveRequired = true;
					}
				}

				// Settings are written once after the loop rather than once per new category.
				if (settingsSaveRequired) Settings.Save();

				foreach (ReadDescription inactive in from d in loadedDefinitions where !d.IsActive select d) {
					InactiveNoteDefinitions.Add(inactive);
					AllNoteDefinitions.Add(inactive);
				}

				// An embedded install with no definitions starts a download. The key 4 with an
				// empty list is passed as it stands to DefinitionDownloader, and
				// downloader_ProgressChanged reloads definitions and restarts note taking when progress
				// reaches 100.
				if (AllNoteDefinitions.Count == 0 && IsEmbedded) {
					Dictionary<long, List<long>> freeDefinitions = new Dictionary<long, List<long>>();

					freeDefinitions.Add(4, new List<long>());

					DefinitionDownloader downloader = new DefinitionDownloader(this, freeDefinitions);
					downloader.ProgressChanged += new ProgressChangedEventHandler(downloader_ProgressChanged);
					downloader.RunWorkerAsync();
				}

				// Sequences are rebuilt asynchronously, and IsGlobalSequencesLoaded stays false
				// until that finishes.
				ThreadPool.QueueUserWorkItem(new WaitCallback(LoadGlobalSequences));
			}
		}

		/// <summary>
		/// Extracts the stat names that a composite expression references as HEM.name or
		/// HEM."quoted name". Underscores become spaces and quotes are stripped, e.g.
		/// HEM.VPIP_Total and HEM."Fold to 3Bet" give "VPIP Total" and "Fold to 3Bet".
		/// </summary>
		private List<string> GetUsedHEMStats(string compositeExpression) {
			List<string> hemStats = new List<string>();      //create a list to sore the result. 

			int index = compositeExpression.IndexOf("HEM.");  //get index of every occurance of HEM. token.

			while (index != -1) {
				string hemToken = "";

				// The quoted form runs to the next double quote; the unquoted form stops at the
				// first character that is not a letter, digit or underscore.
				if (compositeExpression[index + 4] == '"') {
					int startIndex = index + 5;
					int endIndex = compositeExpression.IndexOf('"', startIndex);

					hemToken = "\"" + compositeExpression.Substring(startIndex, endIndex - startIndex) + "\"";
				} else {
					for (int i = index + 4; i < compositeExpression.Length; i++) {
						char nextChar = compositeExpression[i];

						if (!char.IsLetterOrDigit(nextChar) && nextChar != '_') break;

						hemToken += compositeExpression[i];
					}
				}
				hemStats.Add(hemToken.Replace("_", " ").Replace("\"", ""));  //Add HEM tokeqn to the lsit. 

				// Searching from index + 1 finds every occurrence; an expression without HEM.
				// gives an empty list.
				index = compositeExpression.IndexOf("HEM.", index + 1);  //go searching for next HEM tohen
			}

			return hemStats;
		}

		/// <summary>
		/// The public entry only queues the rebuild, so callers must check IsGlobalSequencesLoaded
		/// before reading the four street lists.
		/// </summary>
		public void LoadGlobalSequences() { ThreadPool.QueueUserWorkItem(new WaitCallback(LoadGlobalSequences)); }

		/// <summary>
		/// Each street list keeps the first action-filter collection seen for each Description
		/// across all definitions, so collections whose description repeats are dropped in
		/// definition order.
		/// </summary>
		private void LoadGlobalSequences(object o) {
			// loadLock keeps reloads and other rebuilds out while this runs; the definitions are read
			// from a copy, so a save that changes AllNoteDefinitions meanwhile does not break the loop.
			lock (loadLock) {
				IsGlobalSequencesLoaded = false;

				// The new lists are assigned before they are filled, so readers can see partly filled
				// lists while the flag is false.
				FlopGlobalSequences = new List<PlayerActionFilterCollection>();
				PreflopGlobalSequences = new List<PlayerActionFilterCollection>();
				TurnGlobalSequences = new List<PlayerActionFilterCollection>();
				RiverGlobalSequences = new List<PlayerActionFilterCollection>();

				foreach (ReadDescription rd in AllNoteDefinitions.ToList()) {
					foreach (PlayerActionFilterCollection pafc in rd.PreflopActionFilters) {
						if (PreflopGlobalSequences.Where(s => s.Description == pafc.Description).Count() == 0) PreflopGlobalSequences.Add(pafc);
					}

					foreach (PlayerActionFilterCollection pafc in rd.FlopActionFilters) {
						if (FlopGlobalSequences.Where(s => s.Description == pafc.Description).Count() == 0) FlopGlobalSequences.Add(pafc);
					}

					foreach (PlayerActionFilterCollection pafc in rd.TurnActionFilters) {
						if (TurnGlobalSequences.Where(s => s.Description == pafc.Description).Count() == 0) TurnGlobalSequences.Add(pafc);
					}

					foreach (PlayerActionFilterCollection pafc in rd.RiverActionFilters) {
						if (RiverGlobalSequences.Where(s => s.Description == pafc.Description).Count() == 0) RiverGlobalSequences.Add(pafc);
					}
				}

				IsGlobalSequencesLoaded = true;
			}
		}


		/// <summary>
		/// Deactivates active colour rules whose stat ranges name no known stat, and active
		/// composite note definitions that reference a HEM stat unknown by both Name and
		/// DisplayName. The known stats come from HM2Stats, so the result depends on the host
		/// answering statsTypesRequested. The deactivations are made in memory only; nothing is
		/// saved here.
		/// </summary>
		public void FindBrokenDefinitions() {
			List<string> statNames = new List<string>();
			List<string> statDisplayNames = new List<string>();

			foreach (HM2Stat stat in HM2Stats) {
				statNames.Add(stat.Name);
				statDisplayNames.Add(stat.DisplayName);
			}

			BrokenColorDefinitions = new List<string>();
			BrokenNoteDefinitions = new List<string>();

			foreach (ColorDefinition cd in from d in ColorManager.Definitions where !d.IsInactive select d) {
				// A colour rule with no ranges is never treated as broken, and one with ranges
				// breaks only when none of them match; a rule with ranges on VPIP and on an
				// unknown stat stays active.
				if (cd.ColorStatRanges.Count > 0) {
					if (cd.ColorStatRanges.Where(r => statNames.Contains(r.StatName)).Count() == 0) {
						cd.IsInactive = true;
						InactiveColorDefinitions.Add(cd);
						if (!BrokenColorDefinitions.Contains(cd.Description)) BrokenColorDefinitions.Add(cd.Description);
					}
				}
			}

			// Active rules are removed by matching description, so any other active rule with the
			// same description is removed as well.
			foreach (string brokenDescription in BrokenColorDefinitions) ActiveColorDefinitions.RemoveWhere(d => d.Description == brokenDescription);

			foreach (ReadDescription rd in from d in AllNoteDefinitions where d.IsActive select d) {
				if (rd.IsComposite) {
					var usedStats = GetUsedHEMStats(rd.CompositeExpression);

					// The first unknown stat is enough; the loop breaks so that a definition is
					// added to the inactive list only once.
					foreach (string item in usedStats) {
						if (!statNames.Contains(item) && !statDisplayNames.Contains(item)) {
							rd.IsActive = false;
							if (!BrokenNoteDefinitions.Contains(rd.Name)) BrokenNoteDefinitions.Add(rd.Name);
							InactiveNoteDefinitions.Add(rd);
							break;
						}
					}
				}
			}

			// Removes every active definition whose name is in the broken list.
			foreach (string brokenName in BrokenNoteDefinitions) ActiveNoteDefinitions.RemoveWhere(d => d.Name == brokenName);
		}


		/// <summary>
		/// Reads colour rules from OutputPath, creating the file from DefaultColors on first run.
		/// It splits the rules by IsInactive and routes every rule's stat requests through
		/// requestStatValue so that the host supplies the values. GlobalController receives a copy
		/// of the active list.
		/// </summary>
		public void LoadColorDefinitions() {
			ActiveColorDefinitions.Clear();
			InactiveColorDefinitions.Clear();

			string path = OutputPath + "\\ColorDefinitions.xml";

			if (!File.Exists(path)) {
				File.WriteAllText(path, RennoRio.Business.DefaultColors.ColorFile);
			}

			ColorManager = ColorManager.Load(path);

			foreach (ColorDefinition def in from d in ColorManager.Definitions where !d.IsInactive select d) {
				ActiveColorDefinitions.Add(def);
				def.requestStatValue += new EventHandler<HM2StatValueRequestEventArgs>(cd_requestStatValue);
			}

			foreach (ColorDefinition def in from d in ColorManager.Definitions where d.IsInactive select d) {
				InactiveColorDefinitions.Add(def);
				def.requestStatValue += new EventHandler<HM2StatValueRequestEventArgs>(cd_requestStatValue);
			}

			GlobalController.ActiveColorDefinitions = new List<ColorDefinition>(ActiveColorDefinitions);
		}

		/// <summary>
		/// Relays a colour rule's stat request to the host; with no subscriber the request is left
		/// unanswered.
		/// </summary>
		public void cd_requestStatValue(object sender, HM2StatValueRequestEventArgs e) { RequestHemStat(e); }

		public void RequestHemStat(HM2StatValueRequestEventArgs e) {
			if (requestStatValue != null) requestStatValue(this, e);
		}

		/// <summary>
		/// Must run after Settings is loaded, because the formatter reads
		/// IsPrintValuesForImplicits.
		/// </summary>
		public void LoadNoteMappings() {
			WordMappings = NoteCaddy.Business.WordMappings.LoadFromFile(OutputPath + "\\defaultmappings.xml");
			NoteFormatter = new NoteFormatter(WordMappings, Settings.IsPrintValuesForImplicits);
		}

		/// <summary>
		/// The stored password is decrypted only when present, and an empty setting passes an empty
		/// password. Assigning Databases runs the setter's side effects.
		/// </summary>
		public void LoadDatabases() {
			string password = "";

			if (!string.IsNullOrEmpty(Settings.Password)) password = Security.DecryptString(Settings.Password, "<SETTINGS_PASSWORD_KEY>");

			Databases = AbstractPostgre.GetDatabases(Settings.ServerName, Settings.PortNumber, Settings.Username, password, Settings.DBName, Settings.EnableLogging);
		}

		/// <summary>
		/// Builds the main NoteTaker from the current Settings, the live ActiveNoteDefinitions
		/// collection and a snapshot of the active colour rules, then subscribes the relay handlers
		/// below. It is called only from AsynchStartMainNoteTaking, under lockStart.
		/// </summary>
		private void LoadNoteTaker() {
			NoteTaker = new NoteTaker(this, Settings.ThreadCount, ActiveNoteDefinitions, NoteFormatter, Databases, true, Settings.EnableLogging, Settings.UseFilters, Settings.IncludeTournamentHands, Settings.IncludeCashHands, Settings.AllowedSites, Settings.AllowedStakes, Settings.Vips, Settings.Blacks, ActiveColorDefinitions.ToList(), Settings.SortNotesByStreet, Settings.IsProcessHeroReads, Settings.PT3Compression, Settings.HighlightNotes, Settings.IsShowPercentage, Settings.AddSpaceBetweenGroups, Settings.IsProcessHoldem, Settings.IsProcessOmaha, Settings.TurboMode2, Settings.MinimumDate, Settings.MaximumDate, Settings.ImplicitWeaknessSparkValue, Settings.ImplicitStrengthSparkValue, IsEmbedded, true);

			NoteTaker.caddyReportItemReady += new EventHandler<CaddyReportEventArgs>(NoteTaker_caddyReportItemReady);
			NoteTaker.cyborgNoteReady += new EventHandler<CyborgNoteEventArgs>(NoteTaker_cyborgNoteReady);
			NoteTaker.requestLastHands += new EventHandler<EventArgs>(NoteTaker_requestLastHands);
			NoteTaker.requestWizard += new EventHandler<WizardRequestEventArgs>(NoteTaker_requestWizard);

			NoteTaker.handProcessed += new EventHandler<NotesFoundEventArgs>(NoteTaker_handProcessed);

			NoteTaker.requestHeroTableNote += new EventHandler<PlayerTableNoteEventArgs>(NoteTaker_requestHeroTableNote);
			NoteTaker.announceHero += new EventHandler<AnnounceHeroEventArgs>(NoteTaker_announceHero);
			NoteTaker.requestSessionNote += new EventHandler<PlayerTableNoteEventArgs>(NoteTaker_requestSessionNote);
		}

		/// <summary>
		/// Handles only the first announcement; the handler unsubscribes itself after running.
		/// </summary>
		private void NoteTaker_announceHero(object sender, AnnounceHeroEventArgs e) {
			try {
				if (HeroTableNotes != null && CaddyReport != null) HeroTableNotes.AnnounceHero(e.ID);
				NoteTaker.announceHero -= new EventHandler<AnnounceHeroEventArgs>(NoteTaker_announceHero);
			} catch { }
		}

		/// <summary>
		/// Copies the last processed hand ids for each game type from the current database into the
		/// NoteTaker; on failure the previous values are kept.
		/// </summary>
		private void NoteTaker_requestLastHands(object sender, EventArgs e) {
			try {
				AbstractPostgre.MaxHands maxHands = NoteTaker.CurrentDatabase.GetLastHandsProcessed();

				NoteTaker.CurrentHoldemCash = maxHands.HoldemCash;
				NoteTaker.CurrentHoldemTournament = maxHands.HoldemTournament;
				NoteTaker.CurrentOmahaCash = maxHands.OmahaCash;
				NoteTaker.CurrentOmahaTournament = maxHands.OmahaTournament;
			} catch { }
		}

		/// <summary>
		/// The dictionary key, Badge.Index and the position in this list must agree, so a new badge
		/// is appended with the next number, 38.
		/// </summary>
		private void LoadBadges() {
			BadgeMappings = new Dictionary<int, Badge>();

			// so binarybadges correspond to these mappings
			// from 0-37

			BadgeMappings.Add(0, new Badge { Bitmap = BitmapFromResource("user_thief_baldie.png"), Index = 0, ImageSource = "user_thief_baldie.png" });
			BadgeMappings.Add(1, new Badge { Bitmap = BitmapFromResource("turtle2.png"), Index = 1, ImageSource = "turtle2.png" });
			BadgeMappings.Add(2, new Badge { Bitmap = BitmapFromResource("slow.png"), Index = 2, ImageSource = "slow.png" });
			BadgeMappings.Add(3, new Badge { Bitmap = BitmapFromResource("police.png"), Index = 3, ImageSource = "police.png" });
			BadgeMappings.Add(4, new Badge { Bitmap = BitmapFromResource("phone3.png"), Index = 4, ImageSource = "phone3.png" });
			BadgeMappings.Add(5, new Badge { Bitmap = BitmapFromResource("phone.png"), Index = 5, ImageSource = "phone.png" });
			BadgeMappings.Add(6, new Badge { Bitmap = BitmapFromResource("peanut.png"), Index = 6, ImageSource = "peanut.png" });
			BadgeMappings.Add(7, new Badge { Bitmap = BitmapFromResource("nut.png"), Index = 7, ImageSource = "nut.png" });
			BadgeMappings.Add(8, new Badge { Bitmap = BitmapFromResource("hero.png"), Index = 8, ImageSource = "hero.png" });
			BadgeMappings.Add(9, new Badge { Bitmap = BitmapFromResource("barrel.png"), Index = 9, ImageSource = "barrel.png" });
			BadgeMappings.Add(10, new Badge { Bitmap = BitmapFromResource("flip-flop-icon.png"), Index = 10, ImageSource = "flip-flop-icon.png" });
			BadgeMappings.Add(11, new Badge { Bitmap = BitmapFromResource("donkey.png"), Index = 11, ImageSource = "donkey.png" });
			BadgeMappings.Add(12, new Badge { Bitmap = BitmapFromResource("corn.png"), Index = 12, ImageSource = "corn.png" });
			BadgeMappings.Add(13, new Badge { Bitmap = BitmapFromResource("check.png"), Index = 13, ImageSource = "check.png" });
			BadgeMappings.Add(14, new Badge { Bitmap = BitmapFromResource("money.gif"), Index = 14, ImageSource = "money.gif" });
			BadgeMappings.Add(15, new Badge { Bitmap = BitmapFromResource("1d.png"), Index = 15, ImageSource = "1d.png" });
			BadgeMappings.Add(16, new Badge { Bitmap = BitmapFromResource("3.png"), Index = 16, ImageSource = "3.png" });
			BadgeMappings.Add(17, new Badge { Bitmap = BitmapFromResource("3s.png"), Index = 17, ImageSource = "3s.png" });
			BadgeMappings.Add(18, new Badge { Bitmap = BitmapFromResource("4.png"), Index = 18, ImageSource = "4.png" });
			BadgeMappings.Add(19, new Badge { Bitmap = BitmapFromResource("BB.png"), Index = 19, ImageSource = "BB.png" });
			BadgeMappings.Add(20, new Badge { Bitmap = BitmapFromResource("Bt.png"), Index = 20, ImageSource = "Bt.png" });
			BadgeMappings.Add(21, new Badge { Bitmap = BitmapFromResource("C.png"), Index = 21, ImageSource = "C.png" });
			BadgeMappings.Add(22, new Badge { Bitmap = BitmapFromResource("C[blue].png"), Index = 22, ImageSource = "C[blue].png" });
			BadgeMappings.Add(23, new Badge { Bitmap = BitmapFromResource("D.png"), Index = 23, ImageSource = "D.png" });
			BadgeMappings.Add(24, new Badge { Bitmap = BitmapFromResource("E.png"), Index = 24, ImageSource = "E.png" });
			BadgeMappings.Add(25, new Badge { Bitmap = BitmapFromResource("Ei.png"), Index = 25, ImageSource = "Ei.png" });
			BadgeMappings.Add(26, new Badge { Bitmap = BitmapFromResource("F.png"), Index = 26, ImageSource = "F.png" });
			BadgeMappings.Add(27, new Badge { Bitmap = BitmapFromResource("herocallerbadge.png"), Index = 27, ImageSource = "herocallerbadge.png" });
			BadgeMappings.Add(28, new Badge { Bitmap = BitmapFromResource("NCBadge.png"), Index = 28, ImageSource = "NCBadge.png" });
			BadgeMappings.Add(29, new Badge { Bitmap = BitmapFromResource("stab.png"), Index = 29, ImageSource = "stab.png" });
			BadgeMappings.Add(30, new Badge { Bitmap = BitmapFromResource("stabblue.png"), Index = 30, ImageSource = "stabblue.png" });
			BadgeMappings.Add(31, new Badge { Bitmap = BitmapFromResource("v3.png"), Index = 31, ImageSource = "v3.png" });
			BadgeMappings.Add(32, new Badge { Bitmap = BitmapFromResource("vC.png"), Index = 32, ImageSource = "vC.png" });
			BadgeMappings.Add(33, new Badge { Bitmap = BitmapFromResource("X.png"), Index = 33, ImageSource = "X.png" });
			BadgeMappings.Add(34, new Badge { Bitmap = BitmapFromResource("X3.png"), Index = 34, ImageSource = "X3.png" });
			BadgeMappings.Add(35, new Badge { Bitmap = BitmapFromResource("stabblue90.png"), Index = 35, ImageSource = "stabblue90.png" });
			BadgeMappings.Add(36, new Badge { Bitmap = BitmapFromResource("stabgreen90.png"), Index = 36, ImageSource = "stabgreen90.png" });
			BadgeMappings.Add(37, new Badge { Bitmap = BitmapFromResource("stabred90.png"), Index = 37, ImageSource = "stabred90.png" });
		}

		/// <summary>
		/// Loads the image from the Badges resources of the NoteCaddy.Business assembly through a
		/// WPF pack URI.
		/// </summary>
		private Bitmap BitmapFromResource(string name) {
			Uri uri = new Uri("pack://application:,,,/NoteCaddy.Business;component/Badges/" + name);
			return new Bitmap(Application.GetResourceStream(uri).Stream);
		}

		/// <summary>
		/// Records a note that the user confirmed in the wizard, and does nothing when there is no
		/// NoteTaker. A player without a database id is first resolved through the player library
		/// against the first database. A note with zero instances and guilty hands has its first
		/// hand id negated, e.g. 12345 becomes -12345; any other note adds 1 to TotalInstances.
		/// Opportunities always grow by 1.
		/// </summary>
		public void ConfirmSNGWizardNote(Hand hand, TablePlayer player, NoteDetails note) {
			if (NoteTaker == null) return;

			// needs to capture player info
			if (player.Player.Id <= 0) {
				player.Player = GlobalController.PlayerLibrary.GetPlayer(player.Name, player.Player.Site, databases[0]);
			}

			if (note.Instances == 0 && note.GuiltyHands.Count > 0) {
				note.GuiltyHands[0] = -note.GuiltyHands[0];
			} else {
				note.Definition.TotalInstances += 1;
			}

			note.Definition.TotalOpportunities += 1;

			bool dummy;
			NoteTaker.PersistNote(note, player, hand, out dummy);
		}

		#region Business Logic
		/// <summary>
		/// Marks the definition active and saves it unless DefinitionPath is empty or the C: or D:
		/// root. It then notifies listeners, moves the definition between the lists and republishes
		/// the active set to GlobalController. The event fires before the lists change, so handlers
		/// still find the definition in the inactive list.
		/// </summary>
		public void SetDefinitionActive(ReadDescription definition) {
			definition.IsActive = true;

			if (!DefinitionPath.ToLower().In("", "c:\\", "d:\\")) definition.SaveToFile(DefinitionPath + "\\" + definition.Name);

			if (definitionActivated != null) definitionActivated(this, new DefinitionActivatedArgs(definition));

			InactiveNoteDefinitions.Remove(definition);
			ActiveNoteDefinitions.Add(definition);

			GlobalController.NoteDefinitions = new List<ReadDescription>(ActiveNoteDefinitions);
		}

		/// <summary>
		/// Mirror of SetDefinitionActive; here too the event fires before the definition moves
		/// between the lists.
		/// </summary>
		public void SetDefinitionInactive(ReadDescription definition) {
			definition.IsActive = false;

			if (!DefinitionPath.ToLower().In("", "c:\\", "d:\\")) definition.SaveToFile(DefinitionPath + "\\" + definition.Name);

			if (definitionInactivated != null) definitionInactivated(this, new DefinitionInactivatedArgs(definition));

			InactiveNoteDefinitions.Add(definition);
			ActiveNoteDefinitions.Remove(definition);

			GlobalController.NoteDefinitions = new List<ReadDescription>(ActiveNoteDefinitions);
		}

		/// <summary>
		/// Saves a new or edited definition under its current name. It counts as an update if an
		/// xml or n2d file exists under either the new or the original name. A new definition gets
		/// a dated backup copy and is appended to the combined, active and global lists; an edit
		/// raises definitionModified. The loop then re-saves the other definitions and puts this
		/// instance into every slot that holds its old or new name.
		/// </summary>
		public void SaveDefinition(ReadDescription definition, string originalName) {
			bool isUpdate = File.Exists(DefinitionPath + @"\" + definition.Name + ".xml") || File.Exists(DefinitionPath + @"\" + originalName + ".xml") ||
				File.Exists(DefinitionPath + @"\" + definition.Name + ".n2d") || File.Exists(DefinitionPath + @"\" + originalName + ".n2d");

			if (!isUpdate) {
				definition.State = ReadDescriptionStates.Inactive;//just for the log name
				// The backup folder name joins year, month and day with dashes, without zero
				// padding.
				string backupFolder = DefinitionPath + "\\backup_" + DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day;

				if (!Directory.Exists(backupFolder)) Directory.CreateDirectory(backupFolder);

				definition.SaveToFile(backupFolder + "\\" + definition.Name);

				AllNoteDefinitions.Add(definition);
				ActiveNoteDefinitions.Add(definition);

				GlobalController.NoteDefinitions.Add(definition);
			} else {
				definition.State = ReadDescriptionStates.Modified;//just for the log name

				if (definitionModified != null) definitionModified(this, new DefinitionModifiedArgs(definition));
			}

			// The rename check compares against the trimmed name, so trailing spaces alone do not
			// count as a rename. A rename deletes the old xml file, and it is refused when an xml
			// file with the new name already exists, unless the original name is
			// New_Note_Definition.
			if ((originalName != "") && (originalName != definition.Name.Trim())) {
				if (originalName != "New_Note_Definition" && File.Exists(DefinitionPath + @"\" + definition.Name + ".xml")) {
					throw new NonFatalException("A definition with the name " + definition.Name + " already exists");
				}

				File.Delete(DefinitionPath + @"\" + originalName + ".xml");
			}

			if (!DefinitionPath.ToLower().In("", "c:\\", "d:\\")) definition.SaveToFile(DefinitionPath + "\\" + definition.Name);

			for (int i = 0; i < AllNoteDefinitions.Count; i++) {
				ReadDescription rd = AllNoteDefinitions[i];

				// Definitions with other names are re-saved to disk.
				if (!rd.Name.In(originalName, definition.Name)) {
					if (!DefinitionPath.ToLower().In("", "c:\\", "d:\\")) rd.SaveToFile(DefinitionPath + "\\" + rd.Name);
					continue;
				}

				// A slot holding a different object with the old or new name is replaced by this
				// instance in all three lists, so edits made on a copy take effect everywhere.
				if (rd != definition) {
					AllNoteDefinitions[i] = definition;

					for (int j = 0; j < ActiveNoteDefinitions.Count; j++) {
						ReadDescription activeDefinition = ActiveNoteDefinitions[j];

						if (activeDefinition.Name.In(originalName, definition.Name)) {
							if (activeDefinition != definition) ActiveNoteDefinitions[j] = definition;
						}
					}

					for (int j = 0; j < InactiveNoteDefinitions.Count; j++) {
						ReadDescription inactiveDefinition = InactiveNoteDefinitions[j];

						if (inactiveDefinition.Name.In(originalName, definition.Name)) {
							if (inactiveDefinition != definition) InactiveNoteDefinitions[j] = definition;
						}
					}
				}
			}

			// Raised with the instance now stored in AllNoteDefinitions, found by ID.
			if (!isUpdate && definitionCreated != null) definitionCreated(this, new DefinitionCreatedArgs(AllNoteDefinitions.First(d => d.ID == definition.ID)));
		}

		/// <summary>
		/// Saves the definition as a copy with a new identity. A name with no existing xml resets
		/// the stored run statistics (-1 counts, zeros elsewhere) and writes a dated backup, while
		/// an existing name raises definitionModified. A fresh Guid is always assigned before
		/// saving. Definitions are then reloaded from disk, database metrics are reapplied, and
		/// definitionCreated is raised with the reloaded object of that name.
		/// </summary>
		public void SaveDefinitionAs(ReadDescription definition) {
			bool isUpdate = File.Exists(DefinitionPath + @"\" + definition.Name + ".xml");

			if (!isUpdate) {
				definition.State = ReadDescriptionStates.Inactive;//just for the log name

				//reset the default stats
				definition.TotalInstances = -1L;
				definition.TotalOpportunities = -1L;
				definition.TotalNetBigBlinds = 0.00M;
				definition.TotalStrength = 0;
				definition.StrengthInstances = 0;
				definition.TotalRuntime = 0L;

				string backupFolder = DefinitionPath + "\\backup_" + DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day;

				if (!Directory.Exists(backupFolder)) Directory.CreateDirectory(backupFolder);

				definition.SaveToFile(backupFolder + "\\" + definition.Name);
			} else {
				definition.State = ReadDescriptionStates.Modified;//just for the log name

				if (definitionModified != null) definitionModified(this, new DefinitionModifiedArgs(definition));
			}

			definition.ID = Guid.NewGuid();

			if (!DefinitionPath.ToLower().In("", "c:\\", "d:\\")) definition.SaveToFile(DefinitionPath + "\\" + definition.Name);

			// Reloading replaces every object in the lists, so references held from before this
			// call no longer belong to the model.
			LoadNoteDefinitions();

			if (Databases.Count > 0) Databases[0].UpdateDefinitionMetricsFromDatabase(AllNoteDefinitions);

			if (AllNoteDefinitions.Where(d => d.Name == definition.Name).Count() > 0) {
				ReadDescription loaded = AllNoteDefinitions.Where(d => d.Name == definition.Name).First();

				if (definitionCreated != null) definitionCreated(this, new DefinitionCreatedArgs(loaded));
			}
		}

		/// <summary>
		/// Deletes the file that matches the definition's format, n2d for binary and xml otherwise;
		/// only the inactive and combined lists are updated.
		/// </summary>
		public void DeleteNoteDefinition(ReadDescription definition) {
			if (definition.IsBinary) {
				File.Delete(DefinitionPath + "\\" + definition.Name + ".n2d");
			} else {
				File.Delete(DefinitionPath + "\\" + definition.Name + ".xml");
			}

			InactiveNoteDefinitions.Remove(definition);
			AllNoteDefinitions.Remove(definition);
		}

		/// <summary>
		/// Returns whether a replayer handler was attached and asked to show the hands.
		/// </summary>
		public bool RequestReplayer(List<string> handHistories, NoteDetails nd) {
			if (replayerRequested != null) {
				replayerRequested(this, new ReplayerRequestedEventArgs { HandHistories = handHistories, NoteDetails = nd });
				return true;
			} else {
				return false;
			}
		}

		/// <summary>
		/// Listeners are told at once while the actual stop runs on the thread pool; when isReset
		/// is true, notesReset is also raised after the stop.
		/// </summary>
		public void StopAllNoteTaking(bool isReset) {
			if (handProcessingStopped != null) handProcessingStopped(this, new EventArgs());

			ThreadPool.QueueUserWorkItem(new WaitCallback(AsynchStop), isReset);
		}

		public void RestartNoteTaking() { ThreadPool.QueueUserWorkItem(new WaitCallback(AsynchRestartNoteTaking)); }

		/// <summary>
		/// Stops synchronously, waits ten seconds, then starts without slow motion; it runs on a
		/// pool thread so the caller is not blocked.
		/// </summary>
		private void AsynchRestartNoteTaking(object o) {
			AsynchStop(false);

			Thread.Sleep(10000);//10 seconds

			AsynchStartMainNoteTaking(false);
		}

		/// <summary>
		/// The library is cleared before it is replaced, so any reference still held to the old
		/// instance is emptied too.
		/// </summary>
		private void AsynchStop(object isReset) {
			if (NoteTaker != null) NoteTaker.Stop();

			NoteTaker = null;
			RennoRio.Business.GlobalController.PlayerLibrary.Clear();
			RennoRio.Business.GlobalController.PlayerLibrary = new RennoRio.Business.PlayerLibrary();

			if (isReset != null && (bool)isReset) {
				if (notesReset != null) notesReset(this, new EventArgs());
			}
		}

		/// <summary>
		/// Runs FindBrokenDefinitions before the first start, then queues the start; it does
		/// nothing after Terminate.
		/// </summary>
		public void StartMainNoteTaking(bool isForceSlowMotion) {
			try {
				if (IsTerminated) return;

				if (BrokenNoteDefinitions == null) FindBrokenDefinitions();

				if (GlobalController.IsVerboseLogging) Logger.WriteLog("Starting main note taking", false);

				ThreadPool.QueueUserWorkItem(new WaitCallback(AsynchStartMainNoteTaking), isForceSlowMotion);
			} catch (Exception e) {
				Logger.WriteError("Error starting note processing: " + e.Message);
			}
		}

		private void AsynchStartMainNoteTaking(object param) {
			bool isParamSlowMotion;

			// lockStart stops two queued starts from both seeing a null NoteTaker and building
			// two.
			lock (lockStart) {
				try {
					isParamSlowMotion = (bool)param;

					if (NoteTaker == null) {
						// Slow motion saves single-threaded, non-turbo settings before the
						// NoteTaker is built, so they apply to this start and to later ones.
						if (isParamSlowMotion) {
							Settings.ThreadCount = 1;
							Settings.TurboMode2 = false;
							Settings.Save();
						}

						// An embedded install with no definitions waits; the downloader restarts
						// note taking once definitions arrive.
						if (AllNoteDefinitions.Count == 0 && IsEmbedded) return;

						LoadNoteTaker();
						NoteTaker.CurrentDatabase.CheckDatabase();
						NoteTaker.Start();
						if (noteProcessStarted != null) noteProcessStarted(this, new EventArgs());
					} else if (!NoteTaker.IsRunning) {
						NoteTaker.CurrentDatabase.CheckDatabase();
						NoteTaker.Start();
					}

					// Reached even when the NoteTaker was already running, so the manual-stop flag
					// is cleared in every successful path.
					Settings.IsNoteCreationManuallyStopped = false;
					Settings.Save();
				} catch (Exception e) {
					Logger.WriteError("Error starting note processing: " + e.Message);
				}
			}
		}

		/// <summary>
		/// Pauses without discarding the NoteTaker; LookForNewHands resumes it.
		/// </summary>
		public void PauseMainNoteTaking() {
			PauseMainNoteTaking2();
		}

		public void PauseMainNoteTaking2() {
			if (NoteTaker != null) NoteTaker.Pause();

			if (handProcessingStopped != null) handProcessingStopped(this, new EventArgs());
		}

		/// <summary>
		/// Registers every active definition with the popup helper again; HemPopupsLocation calls
		/// this after a change.
		/// </summary>
		public void RestoreCaddyPopups() {
			foreach (ReadDescription def in ActiveNoteDefinitions) {
				DefinitionDownloader.AddDefinitionToPopup(def);
			}
		}

		/// <summary>
		/// Marks the model terminated so that later starts return early, stops and drops the
		/// NoteTaker, flags the application as closing and notifies listeners. It then saves all
		/// definitions and flushes the logs. An error at any step silently ends the sequence.
		/// </summary>
		public void Terminate() {
			try {
				IsTerminated = true;

				GlobalController.RequestGlobalLog("Executing terminate on CaddyModel");

				if (NoteTaker != null) NoteTaker.Terminate();

				NoteTaker = null;

				GlobalController.IsApplicationClosing = true;

				if (terminating != null) terminating(this, new EventArgs());

				SaveAllDefinitions();

				Logger.FlushLogs(null);

				if (Settings.EnableLogging) Logger.OpenLogFiles();
			} catch { }
		}

		/// <summary>
		/// Writes every definition, active or not, with the same guard that skips an empty path and
		/// the C: and D: roots.
		/// </summary>
		public void SaveAllDefinitions() {
			if (!DefinitionPath.ToLower().In("", "c:\\", "d:\\")) {
				foreach (ReadDescription rd in AllNoteDefinitions) {
					rd.SaveToFile(DefinitionPath + "\\" + rd.Name);
				}
			}
		}

		/// <summary>
		/// Builds a NoteProcessor flagged as a seek over the given definitions. It uses the same
		/// settings as the main NoteTaker, except that the flag after Databases, turbo mode and the
		/// final flag are all false.
		/// </summary>
		public NoteProcessor GetSeekProcessor(ObservableCollection<ReadDescription> definitions) {
			if (BrokenNoteDefinitions == null) FindBrokenDefinitions();

			return new NoteProcessor(
				this,
				Settings.ThreadCount,
				definitions,
				Databases,
				false,
				Settings.EnableLogging,
				Settings.UseFilters,
				Settings.IncludeTournamentHands,
				Settings.IncludeCashHands,
				Settings.AllowedSites,
				Settings.AllowedStakes,
				Settings.Vips,
				Settings.Blacks,
				ActiveColorDefinitions.ToList(),
				Settings.SortNotesByStreet,
				Settings.IsProcessHeroReads,
				Settings.PT3Compression,
				Settings.HighlightNotes,
				Settings.IsShowPercentage,
				Settings.AddSpaceBetweenGroups,
				Settings.IsProcessHoldem,
				Settings.IsProcessOmaha,
				false,
				Settings.MinimumDate,
				Settings.MaximumDate,
				Settings.ImplicitWeaknessSparkValue,
				Settings.ImplicitStrengthSparkValue,
				IsEmbedded,
				false) { IsSeek = true };
		}

		/// <summary>
		/// Takes the same arguments as the main NoteTaker, except that the flag after Databases and
		/// the final flag are false. No handlers are attached, and the caller owns and starts the
		/// instance.
		/// </summary>
		public NoteTaker GetTaskNoteTaker(ObservableCollection<ReadDescription> definitions) {
			return new NoteTaker(this, Settings.ThreadCount, definitions, NoteFormatter, Databases, false, Settings.EnableLogging, Settings.UseFilters, Settings.IncludeTournamentHands, Settings.IncludeCashHands,
				Settings.AllowedSites, Settings.AllowedStakes, Settings.Vips, Settings.Blacks, ActiveColorDefinitions.ToList(), Settings.SortNotesByStreet, Settings.IsProcessHeroReads, Settings.PT3Compression, Settings.HighlightNotes,
				Settings.IsShowPercentage, Settings.AddSpaceBetweenGroups, Settings.IsProcessHoldem, Settings.IsProcessOmaha, Settings.TurboMode2, Settings.MinimumDate, Settings.MaximumDate,
				Settings.ImplicitWeaknessSparkValue, Settings.ImplicitStrengthSparkValue, IsEmbedded, false);
		}

		/// <summary>
		/// This overload uses only the first database and passes the given directory as a
		/// DirectoryInfo; indexing databases[0] throws when the list is empty.
		/// </summary>
		public NoteTaker GetTaskNoteTaker(ObservableCollection<ReadDescription> definitions, string directory) {
			return new NoteTaker(this, new List<AbstractPostgre> { databases[0] }, Settings.ThreadCount, definitions, Settings.EnableLogging, new DirectoryInfo(directory),
				ActiveColorDefinitions.ToList(), Settings.SortNotesByStreet, Settings.IsProcessHeroReads, Settings.PT3Compression, Settings.HighlightNotes, Settings.IsShowPercentage, Settings.AddSpaceBetweenGroups,
				Settings.ImplicitWeaknessSparkValue, Settings.ImplicitStrengthSparkValue, IsEmbedded, NoteFormatter);
		}

		/// <summary>
		/// Both permission calls set IsAuthenticationComplete, so it is true after the first call
		/// even if the other game's permission has not yet been set.
		/// </summary>
		public void SetHoldemPermission(bool isAllowed) {
			GlobalController.IsHoldemAuthorized = isAllowed;

			GameCoordinator.IsAuthenticationComplete = true;
		}

		public void SetOmahaPermission(bool isAllowed) {
			GlobalController.IsOmahaAuthorized = isAllowed;

			GameCoordinator.IsAuthenticationComplete = true;
		}

		/// <summary>
		/// Takes active definitions whose DefaultPopup equals the name, or whose ManuallySetPopups
		/// contain it.
		/// </summary>
		public List<ReadDescription> GetDefinitionsForPopup(string popup) {
			List<ReadDescription> rds = new List<ReadDescription>();

			rds.AddRange(
						 (ActiveNoteDefinitions).Where(d => d.DefaultPopup == popup || d.ManuallySetPopups.Contains(popup))
						 );
			return rds;
		}

		public void LookForNewHands() {
			if (NoteTaker != null) NoteTaker.Unpause();
		}

		/// <summary>
		/// Sets the manual-stop flag, queues a stop, and clears notes and scatter points in every
		/// database. It then asks the host to clear tasks, resets and saves each definition's
		/// statistics, and replaces the player library. A second queued stop finally raises
		/// notesReset.
		/// </summary>
		public void ResetNotes(object param) {
			Settings.IsNoteCreationManuallyStopped = true;

			StopAllNoteTaking(false);

			foreach (AbstractPostgre db in Databases) {
				db.ClearNotes(false, Settings.EnableLogging);
				db.ClearScatterPoints();
			}

			if (requestClearTasks != null) requestClearTasks(this, new EventArgs());

			foreach (ReadDescription rd in AllNoteDefinitions) {
				rd.State = ReadDescriptionStates.NotUsed;

				//reset the default stats
				rd.TotalInstances = -1L;
				rd.TotalOpportunities = -1L;
				rd.TotalNetBigBlinds = 0.00M;
				rd.TotalStrength = 0;
				rd.StrengthInstances = 0;
				rd.TotalRuntime = 0L;

				// A save failure for one definition is ignored so that the rest are still reset.
				try {
					if (!DefinitionPath.ToLower().In("", "c:\\", "d:\\")) rd.SaveToFile(DefinitionPath + "\\" + rd.Name);
				} catch { }
			}

			// Assigned before the final stop, which clears and replaces the library once more.
			GlobalController.PlayerLibrary = new PlayerLibrary();

			StopAllNoteTaking(true);
		}

		/// <summary>
		/// Caches by file path. A missing file returns null and is not cached, so it is checked
		/// again next time. The same Bitmap instance is handed to every caller, so callers must not
		/// dispose it.
		/// </summary>
		public Bitmap GetCachedBitmap(string name) {
			if (cachedBitmaps == null) cachedBitmaps = new Dictionary<string, Bitmap>();

			if (cachedBitmaps.ContainsKey(name)) {
				return cachedBitmaps[name];
			} else {
				if (!File.Exists(name)) return null;

				Bitmap b = new Bitmap(name);
				cachedBitmaps.Add(name, b);
				return b;
			}
		}
		#endregion

		private Dictionary<string, Bitmap> cachedBitmaps;

		#region Logging
		/// <summary>
		/// Logging is queued to the thread pool so the caller returns at once; any error while
		/// queuing or writing is swallowed.
		/// </summary>
		public void LogExternalError(string error) {
			try {
				ThreadPool.QueueUserWorkItem(new WaitCallback(_LogExternalError), error);
			} catch { }
		}

		/// <summary>
		/// Errors go to the error log, to the main log and to GlobalController.ErrorOccurred.
		/// </summary>
		private void _LogExternalError(object error) {
			try {
				Logger.WriteError(error.ToString());
				Logger.WriteLog(error.ToString(), true);
				GlobalController.ErrorOccurred(error.ToString());
			} catch { }
		}

		public void LogExternal(string message) {
			try {
				ThreadPool.QueueUserWorkItem(new WaitCallback(_LogExternal), message);
			} catch { }
		}

		private void _LogExternal(object message) {
			try {
				Logger.WriteLog(message.ToString(), false);
			} catch { }
		}
		#endregion

		#region private event handlers

		/// <summary>
		/// Table notes are forwarded only in embedded mode while a report is open.
		/// </summary>
		void NoteTaker_requestHeroTableNote(object sender, PlayerTableNoteEventArgs e) {
			if (IsEmbedded && CaddyReport != null) HeroTableNotes.AddNewTableNote(e.TableName, e.Note, e.Player);
		}

		/// <summary>
		/// Session notes follow the same embedded-mode and open-report condition as table notes.
		/// </summary>
		void NoteTaker_requestSessionNote(object sender, PlayerTableNoteEventArgs e) {
			if (IsEmbedded && CaddyReport != null) SessionNotes.AddNewSessionNote(e.Player, e.TableName, e.Note);
		}

		/// <summary>
		/// IsSNGWizardRunning is set only when a host handler exists to receive the request.
		/// </summary>
		private void NoteTaker_requestWizard(object sender, WizardRequestEventArgs e) {
			// make call to the app the user has registered with caddy
			if (requestWizard != null) {
				requestWizard(this, new WizardRequestEventArgs(e.Hand, e.Notes));

				IsSNGWizardRunning = true;
			}
		}

		/// <summary>
		/// Cyborg notes are stored only while a report is open; otherwise they are dropped.
		/// </summary>
		private void NoteTaker_cyborgNoteReady(object sender, CyborgNoteEventArgs e) {
			if (CaddyReport != null) {
				CyborgNotes.AddCyborgNote(e.TablePlayer.Player.Id, e.Note);
			}
		}

		/// <summary>
		/// The last note per player and table is recorded only when someone listens for report
		/// items.
		/// </summary>
		private void NoteTaker_caddyReportItemReady(object sender, CaddyReportEventArgs e) {
			if (caddyReportItemReady != null) {
				PlayerNotes.SetLastPlayerTableNote(e.PlayerName, e.Hand.Table.Name, e.Note.ToString());
				caddyReportItemReady(this, e);
			}
		}

		private void GlobalController_globalLogRequested(object sender, GlobalLogEventArgs e) {
			if (globalLogRequested != null) globalLogRequested(this, e);
		}

		private void NoteTaker_handProcessed(object sender, NotesFoundEventArgs e) {
			if (handProcessed != null) handProcessed(this, e);
		}

		/// <summary>
		/// When progress reaches 100, the downloaded definitions are loaded, notes and statistics
		/// are reset, and note taking is started; any failure is ignored.
		/// </summary>
		private void downloader_ProgressChanged(object sender, ProgressChangedEventArgs e) {
			if (e.ProgressPercentage == 100) {
				try {
					LoadNoteDefinitions();
					ResetNotes(false);
					StartMainNoteTaking(false);
				} catch { }
			}
		}
		#endregion

	}
}
