/*
 * Keeps the application's settings as properties, reads and writes them as XML with XmlSerializer,
 * and pushes some of them into static GlobalController fields. Load deserializes the file, repairs
 * the priority list, copies values to GlobalController, expands the semicolon-separated stake,
 * site, VIP and black lists into typed lists, and rebuilds the shared grouping order map. On any
 * failure, Load backs up the unreadable file and saves a default object instead. Save works the
 * other way for groupings: it rebuilds Groupings from GlobalController.OrderedPrefixes,
 * serializes, and then derives the same lists again. The semicolon strings are the editable form,
 * and the typed lists are rebuilt from them on every Load and Save.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using RennoRio.Business;

using System.Diagnostics;
#endregion

namespace NoteCaddy.Business
{
    public class CaddySettings
    {
        #region Properties

        public Boolean IsProcessHoldem
        {
            get;
            set;
        }

        public Boolean IsProcessOmaha
        {
            get;
            set;
        }

        public String Username
        {
            get;
            set;
        }

        public String Password
        {
            get;
            set;
        }

        public String ServerName
        {
            get;
            set;
        }

        public Int32 PortNumber
        {
            get;
            set;
        }

        public String DBName
        {
            get;
            set;
        }

        public Boolean UseGroupings
        {
            get;
            set;
        }

        public Boolean UseFilters
        {
            get;
            set;
        }

        public Boolean SortNotesByStreet
        {
            get;
            set;
        }

        public Boolean PT3Compression
        {
            get;
            set;
        }

        public Boolean IsWriteNoteHands
        {
            get;
            set;
        }

        public Boolean IsShowPercentage
        {
            get;
            set;
        }

        /// <summary>
        /// Load copies this, IsPrintAverageBigBlinds, IsPrintPreflopRangeStoveStyle and
        /// IsForceTurboProcessor into GlobalController, but Save does not, so changing them here
        /// leaves GlobalController as it was until the next Load.
        /// </summary>
        public Boolean IsPrintNetBigBlinds
        {
            get;
            set;
        }

        public Boolean IsPrintAverageBigBlinds
        {
            get;
            set;
        }

        public Boolean IsProcessHeroReads
        {
            get;
            set;
        }

        public Boolean IncludeTournamentHands
        {
            get;
            set;
        }

        public Boolean IncludeCashHands
        {
            get;
            set;
        }

        public Boolean HighlightNotes
        {
            get;
            set;
        }

        public Boolean AddSpaceBetweenGroups
        {
            get;
            set;
        }

        /// <summary>
        /// Load copies this to GlobalController.IsLogging, while Save only reads it to decide
        /// whether to log its own errors.
        /// </summary>
        public Boolean EnableLogging
        {
            get;
            set;
        }

        public Boolean VerboseLogging
        {
            get;
            set;
        }

        public Boolean OverwriteUserColors
        {
            get;
            set;
        }

        public Boolean IsShowNotifications
        {
            get;
            set;
        }

        public Boolean IsMultiThreaded
        {
            get;
            set;
        }

        public Int32 ThreadCount
        {
            get;
            set;
        }

        public Boolean IsNoteCreationManuallyStopped
        {
            get;
            set;
        }

        public Boolean IsColorCodingScheduled
        {
            get;
            set;
        }

        public Boolean HasSeenFilterWarning
        {
            get;
            set;
        }

        public Boolean ForcePokerStarsFormatForSeek
        {
            get;
            set;
        }

        public Int32 BufferSize
        {
            get
            {
                return bufferSize;
            }

            set
            {
                bufferSize = value;
            }
        }
        public Int32 QueueSize
        {
            get
            {
                return queueSize;
            }

            set
            {
                queueSize = value;
            }
        }

        /// <summary>
        /// Copied to GlobalController.MaximumCachedPlayers on each successful Load and after each
        /// Save that writes the file.
        /// </summary>
        public Int32 CacheSize
        {
            get
            {
                return cacheSize;
            }

            set
            {
                cacheSize = value;
            }
        }

        public Int32 PopupDuration
        {
            get
            {
                return popupDuration;
            }

            set
            {
                popupDuration = value;
            }
        }

        public Int32 MinimumSample
        {
            get;
            set;
        }

        public Int32 MaximumSample
        {
            get;
            set;
        }

        public Int32 LastPlayerColorCoded
        {
            get;
            set;
        }

        public String CurrentDatabaseColorCoding
        {
            get;
            set;
        }

        public Boolean ExportColorDefinitionsAsLabels
        {
            get;
            set;
        }

        public Boolean ColorCodeTournamentPlayers
        {
            get;
            set;
        }

        public Boolean ColorCodeCashGamePlayer
        {
            get;
            set;
        }

        /// <summary>
        /// Lower-cased, non-blank entries of VipList and BlackList. The constructor leaves these
        /// null, and only Load and Save fill them.
        /// </summary>
        public List<String> Vips;
        public List<String> Blacks;

        public DateTime ColorCodingDateTime
        {
            get;
            set;
        }

        /// <summary>
        /// Semicolon-separated player names; Load and Save parse this into Vips, and BlackList into
        /// Blacks in the same way.
        /// </summary>
        public String VipList
        {
            get;
            set;
        }

        public String BlackList
        {
            get;
            set;
        }

        /// <summary>
        /// Semicolon-separated stakes in hundredths; each entry is parsed with Decimal.Parse and
        /// divided by 100 into AllowedStakes, so "25;50" becomes 0.25 and 0.5.
        /// </summary>
        public String StakesList
        {
            get;
            set;
        }

        /// <summary>
        /// Semicolon-separated Sites enum names, matched case-insensitively into AllowedSites;
        /// blank entries are skipped.
        /// </summary>
        public String SiteList
        {
            get;
            set;
        }

        /// <summary>
        /// Rebuilt from SiteList on every Load and Save, so a list assigned here directly is
        /// replaced on the next call to either.
        /// </summary>
        public List<Sites> AllowedSites
        {
            get;
            set;
        }

        /// <summary>
        /// Rebuilt from StakesList on every Load and Save, holding each entry divided by 100.
        /// </summary>
        public List<Decimal> AllowedStakes
        {
            get;
            set;
        }

        /// <summary>
        /// Prefixes in display order; Load maps each to its position in
        /// GlobalController.OrderedPrefixes (the default "M;PF;F;T;R" gives M=0 through R=4), and
        /// Save rewrites this string from that map.
        /// </summary>
        public String Groupings
        {
            get;
            set;
        }

        /// <summary>
        /// Copied to GlobalController on each successful Load and after each Save that writes the
        /// file.
        /// </summary>
        public Int32 MinimumOpportunitiesForDeviation
        {
            get;
            set;
        }

        public Int32 RequiredNotesForIgnoreNotesPopup
        {
            get;
            set;
        }

        public DateTime MinimumDate
        {
            get;
            set;
        }

        public DateTime MaximumDate
        {
            get;
            set;
        }

        public String StarsNotes
        {
            get;
            set;
        }

        public String FtpNotes
        {
            get;
            set;
        }

        public String PartyNotes
        {
            get;
            set;
        }

        public String OnGameNotes
        {
            get;
            set;
        }

        public Boolean AttemptedNoteFileAutoDetect
        {
            get;
            set;
        }

        public Int32 MinimumSparkPoints
        {
            get
            {
                return minimumSparkPoints;
            }

            set
            {
                minimumSparkPoints = value;
            }
        }

        public Decimal CaddyReportHeight
        {
            get;
            set;
        }

        public Decimal CaddyReportWidth
        {
            get;
            set;
        }

        public Decimal CaddyReportTop
        {
            get;
            set;
        }

        public Decimal CaddyReportLeft
        {
            get;
            set;
        }

        public List<Decimal> CaddyColumnWidths
        {
            get;
            set;
        }

        public Boolean IsMinimizeToTray
        {
            get;
            set;
        }

        public Boolean IsPrintValuesForImplicits
        {
            get;
            set;
        }

        public Int32 ImplicitWeaknessSparkValue
        {
            get;
            set;
        }

        public Int32 ImplicitStrengthSparkValue
        {
            get;
            set;
        }

        public Int32 MaximumEnumerationsToShow
        {
            get;
            set;
        }

        public Int32 MaximumNotesInNotesPopup
        {
            get;
            set;
        }


        /// <summary>
        /// Load replaces a missing, empty or more-than-four-entry list with the four default
        /// orderings.
        /// </summary>
        public List<String> PriorityList
        {
            get;
            set;
        }

        public Boolean DontShowPendingTaskAdded
        {
            get;
            set;
        }

        /// <summary>
        /// Copied to GlobalController by Save but not by Load.
        /// </summary>
        public String TargetLogPlayer
        {
            get;
            set;
        }

        public Boolean IsErrorSubmitMessageShown
        {
            get;
            set;
        }

        public Boolean IsOptoutErrorSubmit
        {
            get;
            set;
        }

        public Decimal HEMPopupWIndowHeight
        {
            get;
            set;
        }

        public Decimal HEMPopupWIndowWidth
        {
            get;
            set;
        }

        public Decimal HEMPopupWIndowLeft
        {
            get;
            set;
        }

        public Decimal HEMPopupWIndowTop
        {
            get;
            set;
        }

        public Boolean IsForceSingleThreadedNoteMerging
        {
            get;
            set;
        }

        public Boolean TurboMode2
        {
            get;
            set;
        }

        public Boolean IsDisableBatchInserts
        {
            get;
            set;
        }

        public Boolean IsUseCaddyScatter
        {
            get;
            set;
        }

        public Int32 ScatterHeight
        {
            get;
            set;
        }

        public Int32 ScatterWidth
        {
            get;
            set;
        }

        public String PreFlopOpenRaiseColor
        {
            get;
            set;
        }

        public String PreFlopReraiseColor
        {
            get;
            set;
        }

        public String FlopBetColor
        {
            get;
            set;
        }

        public String FlopRaiseColor
        {
            get;
            set;
        }

        public String TurnBetColor
        {
            get;
            set;
        }

        public String TurnRaiseColor
        {
            get;
            set;
        }

        public String RiverBetColor
        {
            get;
            set;
        }

        public String RiverRaiseColor
        {
            get;
            set;
        }

        public Boolean IsPrintPreflopRangeStoveStyle
        {
            get;
            set;
        }

        public Boolean IsForceTurboProcessor
        {
            get;
            set;
        }

        public Boolean AutoCheckForUpdate
        {
            get;
            set;
        }

        public Boolean AutoStartTakingNotes
        {
            get;
            set;
        }

        public String LastExportPath
        {
            get;
            set;
        }

        public Boolean IsShowTestEnvironmentGameTypeMessage
        {
            get;
            set;
        }

        public Boolean IsShowHM2MainNoteTab
        {
            get;
            set;
        }

        public Boolean IsUseSessionNotes
        {
            get;
            set;
        }

        public Boolean IsCombineSessionNotesAcrossTables
        {
            get;
            set;
        }

        public Boolean IsShowPoolStrengthInSpark
        {
            get;
            set;
        }

        public Boolean IsShowMissedOpportunitiesInHM2Replayer
        {
            get;
            set;
        }

        public Boolean IsScaleBadges
        {
            get;
            set;
        }

        public Int32 TimeoutForHM2Stats
        {
            get;
            set;
        }

        public Boolean ShowAuthenticationWarning
        {
            get;
            set;
        }

        public Boolean ShowHeroActiveTableNotes
        {
            get;
            set;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Supplies the values for a fresh install and for Load's fallback after a failure.
        /// XmlSerializer also runs this constructor before it reads the file, so any property
        /// absent from the XML keeps the value set here. The backing fields of BufferSize,
        /// QueueSize, CacheSize and MinimumSparkPoints are set directly, with the same effect as
        /// their setters.
        /// </summary>
        public CaddySettings()
        {
            this.IsProcessOmaha               = true;
            this.IsProcessHoldem              = true;
            this.ColorCodeCashGamePlayer      = true;
            this.ColorCodeTournamentPlayers   = true;
            this.MaximumNotesInNotesPopup     = 10;
            this.MinimumOpportunitiesForDeviation = 5;
            this.MaximumEnumerationsToShow    = 5;
            this.ImplicitWeaknessSparkValue   = 0;
            this.ImplicitStrengthSparkValue   = 0;
            this.TimeoutForHM2Stats           = 5000;
            this.VipList                      = ""; 
            this.BlackList                    = ""; 
            this.StakesList                   = "";
            this.SiteList                     = "";
            this.ServerName                   = "localhost";

            // newer installs of postgreSQL do not allow an empty password
            this.Username                     = "postgres";
            this.Password                     = Security.EncryptString("DEFAULT_PASSWORD_PLACEHOLDER", "SALT_PLACEHOLDER");
            // not going to require that they change this

            this.PortNumber                   = 5432;
            this.DBName                       = "";
            this.StarsNotes                   = "";
            this.PartyNotes                   = "";
            this.FtpNotes                     = "";
            this.OnGameNotes                  = "";
            this.CurrentDatabaseColorCoding   = "";
            this.Groupings                    = "M;PF;F;T;R";
            this.PopupDuration                = 5;
            this.UseGroupings                 = true;
            this.UseFilters                   = false;
            this.SortNotesByStreet            = false;
            this.PT3Compression               = true;
            this.IsProcessHeroReads           = false;
            this.IncludeTournamentHands       = true;
            this.IncludeCashHands             = true;
            this.HighlightNotes               = false;
            this.EnableLogging                = false;
            this.ThreadCount                  = 1;
            this.bufferSize                   = 1000;
            this.queueSize                    = 100;
            this.cacheSize                    = 100000;
            this.MinimumDate                  = new DateTime(2000, 1, 1);
            this.MaximumDate                  = new DateTime(2020, 1, 1);
            this.ShowAuthenticationWarning    = true;
            this.IsWriteNoteHands             = true;
            this.IsShowPercentage             = true;
            this.minimumSparkPoints           = 2;
            this.RequiredNotesForIgnoreNotesPopup = 10;
            this.ShowHeroActiveTableNotes     = true;
            this.CaddyReportHeight            = 300;
            this.CaddyReportWidth             = 300;
            this.TargetLogPlayer              = "";
            this.AllowedSites                 = new List<Sites>();
            this.AllowedStakes                = new List<Decimal>();
            this.TurboMode2                   = true;
            this.IsForceSingleThreadedNoteMerging = false;
            this.PriorityList                 = new List<string>();
            this.ScatterHeight                = 150;
            this.ScatterWidth                 = 150;
            this.PreFlopOpenRaiseColor        = "Red";
            this.PreFlopReraiseColor          = "DarkRed";
            this.FlopBetColor                 = "Green";
            this.FlopRaiseColor               = "DarkGreen";
            this.TurnBetColor                 = "Blue";
            this.TurnRaiseColor               = "DarkBlue";
            this.RiverBetColor                = "Gray";
            this.RiverRaiseColor              = "Black";
            this.IsPrintPreflopRangeStoveStyle = true;
            this.AutoCheckForUpdate           = true;
            this.AutoStartTakingNotes         = true;
            this.IsShowTestEnvironmentGameTypeMessage = true;
            this.IsShowHM2MainNoteTab         = true;
            this.IsShowMissedOpportunitiesInHM2Replayer = false;
            this.IsScaleBadges                = true;
        }

        /// <summary>
        /// Resolves OutputPath to the running executable's directory on first use, then reads
        /// CaddySettings.xml from that directory.
        /// </summary>
        public static CaddySettings Load()
        {
            if (GlobalController.OutputPath == null)
                GlobalController.OutputPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

            return Load(GlobalController.OutputPath + "\\CaddySettings.xml");
        }

        /// <summary>
        /// Reads the given file and derives runtime state from it, rewriting GlobalController's
        /// grouping map and several of its flags along the way. Any exception, including a bad
        /// stake number, an unknown site name or a repeated grouping prefix, discards the whole
        /// read and falls back to defaults.
        /// </summary>
        public static CaddySettings Load(string file)
        {
            try
            {
                // Save builds its path from OutputPath, so it is set here in case this overload is
                // called before the parameterless one.
                if (GlobalController.OutputPath == null)
                    GlobalController.OutputPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

                CaddySettings caddySettings = null;
                // Marks that the grouping map lacked M, so the repaired order is saved once the
                // reader has closed the file.
                Boolean isMPrefixAdded = false;

                using (TextReader reader = new StreamReader(file))
                {
                    XmlSerializer serial = new XmlSerializer(typeof(CaddySettings));
                    caddySettings = (CaddySettings)serial.Deserialize(reader);

                    // A list with zero or more than four entries is replaced entirely, not
                    // trimmed.
                    if (caddySettings.PriorityList == null || 
                        caddySettings.PriorityList.Count == 0 || 
                        caddySettings.PriorityList.Count > 4)
                    {
                        caddySettings.PriorityList = new List<String>();
                        caddySettings.PriorityList.Add("priority");
                        caddySettings.PriorityList.Add("relevance");
                        caddySettings.PriorityList.Add("opportunities");
                        caddySettings.PriorityList.Add("alphabetical");
                    }

                    // Load sets these GlobalController values only when the read succeeds; the
                    // catch path sets a different, smaller set.
                    GlobalController.MaximumCachedPlayers = caddySettings.CacheSize;
                    GlobalController.MinimumOpportunitiesForDeviation = caddySettings.MinimumOpportunitiesForDeviation;
                    GlobalController.IsLogging = caddySettings.EnableLogging;
                    GlobalController.IsPrintNetBigBlinds = caddySettings.IsPrintNetBigBlinds;
                    GlobalController.IsPrintAverageBigBlinds = caddySettings.IsPrintAverageBigBlinds;
                    GlobalController.IsPrintPreflopRangeStoveStyle = caddySettings.IsPrintPreflopRangeStoveStyle;
                    GlobalController.IsForceTurboProcessor = caddySettings.IsForceTurboProcessor;

                    // RemoveEmptyEntries drops empty pieces such as the one after a trailing
                    // semicolon; a non-numeric piece makes Decimal.Parse throw into the default
                    // path.
                    string[] stakesSplit = caddySettings.StakesList.Split(new List<char> { ';' }.ToArray(), StringSplitOptions.RemoveEmptyEntries);
                    caddySettings.AllowedStakes = new List<Decimal>();

                    foreach (string s in stakesSplit)
                    {
                        Decimal value = Decimal.Parse(s) / 100;
                        caddySettings.AllowedStakes.Add(value);
                    }

                    // This split keeps empty pieces, so a blank SiteList yields one empty entry,
                    // which the Trim test skips; an unknown name makes Enum.Parse throw into the
                    // default path.
                    string[] sitesSplit = caddySettings.SiteList.Split(new char[] { ';' });
                    caddySettings.AllowedSites = new List<Sites>();

                    foreach (string s in sitesSplit)
                    {
                        if (s.Trim() != "")
                        {
                            caddySettings.AllowedSites.Add((Sites)Enum.Parse(typeof(Sites), s, true));
                        }
                    }

                    caddySettings.Vips = new List<String>();
                    caddySettings.Blacks = new List<String>();

                    // The Trim test only skips blank entries; kept entries are lower-cased but not
                    // trimmed, so "Bob; Ann" gives "bob" and " ann".
                    string[] vipsSplit = caddySettings.VipList.Split(new char[] { ';' });

                    foreach (string s in vipsSplit)
                    {
                        if (s.Trim() != "")
                        {
                            caddySettings.Vips.Add(s.ToLower());
                        }
                    }

                    string[] blacksSplit = caddySettings.BlackList.Split(new char[] { ';' });

                    foreach (string s in blacksSplit)
                    {
                        if (s.Trim() != "")
                        {
                            caddySettings.Blacks.Add(s.ToLower());
                        }
                    }

                    // Each prefix gets its position in Groupings; an empty Groupings string adds a
                    // single empty key at 0.
                    GlobalController.OrderedPrefixes = new Dictionary<String, Int32>();
                    GlobalController.OrderedPrefixes.Clear();

                    Int32 i = 0;

                    foreach (string s in caddySettings.Groupings.Split(';'))
                    {
                        GlobalController.OrderedPrefixes.Add(s, i++);
                    }

                    GlobalController.IsForceDetailedGeneralStrength = caddySettings.IsForceSingleThreadedNoteMerging;

                    // When M is missing, every position moves up one and M takes 0, so "PF;F;T;R"
                    // becomes M=0, PF=1, F=2, T=3, R=4. The keys are copied to an array first, so
                    // the loop does not enumerate the dictionary while changing it.
                    if (!GlobalController.OrderedPrefixes.ContainsKey("M"))
                    {
                        foreach (String key in GlobalController.OrderedPrefixes.Keys.ToArray())
                        {
                            GlobalController.OrderedPrefixes[key]++;
                        }
                        GlobalController.OrderedPrefixes.Add("M", 0);
                        isMPrefixAdded = true;
                    }
                }

                // This runs after the using block, so the reader has released the file before Save
                // opens CaddySettings.xml under OutputPath and writes Groupings back with M first.
                if (isMPrefixAdded)
                {
                    caddySettings.Save();
                }
                return caddySettings;
            }
            catch (Exception exc)
            {
                // The defaults below are saved over the file, so a file that could not be read is
                // reported and kept beside it.
                if (File.Exists(file))
                {
                    Logger.WriteError("error loading settings, defaults used and the file kept as " + file + ".bak: " + exc.Message);
                    // The copy overwrites any earlier .bak, so only the latest unreadable file is
                    // kept.
                    File.Copy(file, file + ".bak", true);
                }

                // If cSetting.Save below succeeds, it then sets MaximumCachedPlayers to the new
                // object's CacheSize of 100000; the 10000 here stays only when Save fails before
                // that step.
                GlobalController.MaximumCachedPlayers = 10000;
                GlobalController.TargetLogPlayer = "";
                GlobalController.MinimumOpportunitiesForDeviation = 5;

                // Save writes the defaults to CaddySettings.xml under OutputPath, which is the
                // file argument only when Load was given that default path. If OrderedPrefixes was
                // already built before the failure, Save keeps that map rather than the default
                // order.
                CaddySettings cSetting = new CaddySettings();
                cSetting.Save();
                return cSetting;
            }
        }

        /// <summary>
        /// The lock belongs to each instance, so it orders concurrent Save calls on one settings
        /// object but not calls across separate instances.
        /// </summary>
        private Object lockObj = new Object();

        /// <summary>
        /// Rebuilds Groupings from the shared map, serializes this object, then copies values to
        /// GlobalController and derives AllowedStakes, AllowedSites, Vips and Blacks from their
        /// strings. It swallows errors, logging only the non-NonFatalException ones, so callers get
        /// no indication that the write failed.
        /// </summary>
        public void Save()
        {
            lock (lockObj)
            {
                try
                {
                    XmlSerializer serial = new XmlSerializer(typeof(CaddySettings));

                    // Groupings is cleared and rebuilt below, so the serialized value always comes
                    // from GlobalController.OrderedPrefixes, not from whatever was last assigned
                    // to this property.
                    Groupings = "";

                    // When no Load has built the map yet, the default order M, PF, F, T, R is
                    // installed globally, matching the constructor's Groupings.
                    if (GlobalController.OrderedPrefixes == null)
                    {
                        GlobalController.OrderedPrefixes = new Dictionary<String, Int32>();
                        GlobalController.OrderedPrefixes.Add("M", 0);
                        GlobalController.OrderedPrefixes.Add("PF", 1);
                        GlobalController.OrderedPrefixes.Add("F", 2);
                        GlobalController.OrderedPrefixes.Add("T", 3);
                        GlobalController.OrderedPrefixes.Add("R", 4);
                    }

                    // Ordering by value writes the prefixes by position, so M=0, PF=1, F=2 gives
                    // "M;PF;F;", and the trailing semicolon is cut below.
                    foreach (KeyValuePair<String, Int32> kv in GlobalController.OrderedPrefixes.OrderBy(o => o.Value))
                    {
                        Groupings += kv.Key + ";";
                    }

                    // An empty map leaves Groupings empty, and this check keeps Substring from
                    // being called with a length of -1.
                    if (Groupings.Length > 0)
                    {
                        Groupings = Groupings.Substring(0, Groupings.Length - 1);
                    }

                    // The file always goes under OutputPath, whatever path Load read from.
                    using (TextWriter writer = new StreamWriter(GlobalController.OutputPath + "\\CaddySettings.xml"))
                    {
                        serial.Serialize(writer, this);
                    }

                    // These steps run only after a successful write, so a serialization error
                    // leaves GlobalController and the derived lists with their earlier values.
                    GlobalController.MaximumCachedPlayers = this.CacheSize;
                    GlobalController.MinimumOpportunitiesForDeviation = MinimumOpportunitiesForDeviation;
                    GlobalController.TargetLogPlayer = this.TargetLogPlayer;

                    // This is the same parsing as in Load. A bad entry throws here after the file
                    // is already written, leaving AllowedStakes partly filled and the lists below
                    // unchanged.
                    string[] stakesSplit = StakesList.Split(new List<char> { ';' }.ToArray(), StringSplitOptions.RemoveEmptyEntries);
                    AllowedStakes = new List<Decimal>();

                    foreach (string s in stakesSplit)
                    {
                        Decimal value = Decimal.Parse(s) / 100;
                        AllowedStakes.Add(value);
                    }

                    // Rebuilding this list here keeps AllowedSites in step with a SiteList edited
                    // since loading.
                    string[] sitesSplit = SiteList.Split(new char[] { ';' });
                    AllowedSites = new List<Sites>();

                    foreach (string s in sitesSplit)
                    {
                        if (s.Trim() != "")
                        {
                            AllowedSites.Add((Sites)Enum.Parse(typeof(Sites), s, true));
                        }
                    }

                    // New lists replace the old ones, so names removed from VipList or BlackList
                    // drop out.
                    Vips = new List<String>();
                    Blacks = new List<String>();

                    string[] vipsSplit = VipList.Split(new char[] { ';' });

                    foreach (string s in vipsSplit)
                    {
                        if (s.Trim() != "")
                        {
                            Vips.Add(s.ToLower());
                        }
                    }

                    string[] blacksSplit = BlackList.Split(new char[] { ';' });

                    foreach (string s in blacksSplit)
                    {
                        if (s.Trim() != "")
                        {
                            Blacks.Add(s.ToLower());
                        }
                    }
                }
                catch (NonFatalException)
                {
                    // do not log these errors
                }
                catch (Exception exc)
                {
                    // This checks the instance's EnableLogging, not GlobalController.IsLogging, so
                    // the two can differ after an edit that has not yet been reloaded.
                    if (this.EnableLogging)
                    {
                        Logger.WriteLog("error attempting to save settings: " + exc.Message + "\r\n" + exc.StackTrace, false);
                    }
                }
            }
        }
        #endregion

        #region Fields
        /// <summary>
        /// The setters store any value unchanged, including zero or negative values.
        /// </summary>
        private int bufferSize;
        private int queueSize;
        private int cacheSize;
        private int popupDuration;
        private int minimumSparkPoints;
        #endregion
    }
}
