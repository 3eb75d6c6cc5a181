/*
 * Turns each parsed hand into player notes. The base HandProcessor raises handReady, and
 * NoteProcessor_handReady walks every seated player, filters them through the VIP and black lists
 * when filters are on, and pools the NoteDetails that GetPlayerNotes builds by running each user
 * read definition against that player's hand. Found notes go out through NotesFound, which
 * subclasses may override, and handProcessed is raised once the notes step is done, whether or not
 * any were found. GetPlayerNotes also fills in sparks, player-count and average-stack partitions
 * and guilty hand IDs, and adds per-definition runtime unless IsSeek is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.IO;
using System.Data.SqlClient;
using System.Windows.Threading;
using System.Windows;
using RennoRio.Business;
using RennoRio.Business.Database;

namespace NoteCaddy.Business
{
    public class NoteProcessor : HandProcessor
    {
        /// <summary>
        /// Raised when neither Omaha nor Holdem is authorized, right after Stop is called.
        /// </summary>
        public event EventHandler<EventArgs> noPermissions;
        public event EventHandler<NotesFoundEventArgs> notesFound;
        public event EventHandler<NotesFoundEventArgs> handProcessed; //lets caller know that the hand has been processed
        /// <summary>
        /// Raised with the hero's player ID each time the hero is met among a hand's players; the
        /// ID is looked up first if the player object still holds 0.
        /// </summary>
        public event EventHandler<AnnounceHeroEventArgs> announceHero;

        /// <summary>
        /// When true, GetPlayerNotes stops adding elapsed time to each definition's TotalRuntime.
        /// </summary>
        public bool IsSeek { get; set; }
        public bool IsHandsGathered {get;set;}

        /// <summary>
        /// Incremented together with ProcessedCount once per handReady event; neither is reset in
        /// this class.
        /// </summary>
        public int ProcessedThisLoop { get; private set; }
        public int ProcessedCount { get; private set; }

        protected bool isProcessHeroReads = false;
        protected bool isSortNotesByStreet = false;
        protected bool isPt3Compression = false;
        protected bool isHighlightNotes = false;
        protected bool isUseFilters = false;
        protected bool isTournamentHands = false;
        protected bool isCashHands = false;
        protected bool isShowPercentages = false;
        protected bool isSeparateGroupsWithSpace = false;
        protected bool isEmbedded = false;

        public ObservableCollection<ReadDescription> Definitions;
        protected List<Sites> allowedSites;
        protected List<decimal> allowedStakes;
        protected List<string> vipList;
        protected List<string> blackList;
        protected List<ColorDefinition> colorDefinitions;
        protected bool isProcessHoldem;
        protected bool isProcessOmaha;
        protected int implicitWeaknessSpark = 0;
        protected int implicitStrengthSpark = 0;
        protected CaddyModel model = null;
        /// <summary>
        /// Lighter constructor: filtering stays off, so cash and tournament hands are both accepted
        /// and the VIP and black lists start empty, while the site, stake and game fields keep
        /// their defaults.
        /// </summary>
        public NoteProcessor(CaddyModel model, List<AbstractPostgre> databases, int threadCount, ObservableCollection<ReadDescription> noteDefinitions, bool isLogging, DirectoryInfo directory, 
            List<ColorDefinition> colorDefinitions, bool isSortNotesByStreet, 
            bool isProcessHeroReads, bool isPt3Compression, bool isHighlightNotes, bool isShowPercentages,  bool isSeparateGroupsWithSpace,int weakSpark, int strongSpark, bool isEmbedded)
            : base(databases, directory, threadCount, isLogging)
        {
            // Hooks this class's per-hand handler to the base class's handReady event; this is the
            // only route by which hands reach GetPlayerNotes in this class.
            this.handReady += new EventHandler<HandReadyEventArgs>(NoteProcessor_handReady);
            this.colorDefinitions = colorDefinitions;
            this.Definitions = noteDefinitions;
            this.model = model;
            this.isEmbedded = isEmbedded;
            this.isSeparateGroupsWithSpace = isSeparateGroupsWithSpace;
            // Both hand kinds are enabled because isUseFilters stays false in this constructor.
            this.isCashHands = this.isTournamentHands = true;

            this.isProcessHeroReads = isProcessHeroReads;
            this.isSortNotesByStreet = isSortNotesByStreet;
            this.isPt3Compression = isPt3Compression;
            this.isHighlightNotes = isHighlightNotes;
            this.isShowPercentages = isShowPercentages;
            implicitWeaknessSpark = weakSpark;
            implicitStrengthSpark = strongSpark;

            this.vipList = new List<string>();
            this.blackList = new List<string>();
            
        }

        /// <summary>
        /// NoteProcessor constructor.
        /// </summary>
        /// <param name="threadCount">the maximum number of concurrent threads to use</param>
        public NoteProcessor(CaddyModel model, int threadCount, ObservableCollection<ReadDescription> noteDefinitions, 
            List<AbstractPostgre> databases, bool isResume,
            bool isLogging, bool isUseFilters, bool isTournamentHands, bool isCashHands,  
            List<Sites> allowedSites, List<decimal> allowedStakes,
            List<string> vipList, List<string> blackList, List<ColorDefinition> colorDefinitions, bool isSortNotesByStreet,
            bool isProcessHeroReads, bool isPt3Compression, bool isHighlightNotes, bool isShowPercentages, bool isSeparateGroupsWithSpace,bool isProcessHoldem, bool isProcessOmaha,
            bool isturboMode, DateTime minimumDate, DateTime maximumDate, int weakSpark, int strongSpark, bool isEmbedded, bool isMainNoteProcess)
            : base(threadCount, isturboMode, databases, isResume, isLogging, isUseFilters, isTournamentHands, isCashHands, isProcessHoldem, isProcessOmaha, 
            allowedSites, allowedStakes, minimumDate, maximumDate, isMainNoteProcess)
        {
            // Same handler hookup as the other constructor, so both ways of building the processor
            // produce notes the same way.
            this.handReady += new EventHandler<HandReadyEventArgs>(NoteProcessor_handReady);
            this.allowedSites = allowedSites;
            this.allowedStakes = allowedStakes;
            this.vipList = vipList;
            this.blackList = blackList;
            this.colorDefinitions = colorDefinitions;
            this.Definitions = noteDefinitions;
            this.model = model;
            this.isEmbedded = isEmbedded;
            this.isSeparateGroupsWithSpace = isSeparateGroupsWithSpace;

            this.isProcessHoldem = isProcessHoldem;
            this.isProcessOmaha = isProcessOmaha;

            // The caller's cash and tournament choices count only when filtering is on; otherwise
            // both kinds are let through, matching the other constructor.
            if (isUseFilters)
            {
                this.isCashHands = isCashHands;
                this.isTournamentHands = isTournamentHands;
            }
            else
            {
                this.isCashHands = this.isTournamentHands = true;
            }
            this.isProcessHeroReads = isProcessHeroReads;
            this.isSortNotesByStreet = isSortNotesByStreet;
            this.isPt3Compression = isPt3Compression;
            this.isHighlightNotes = isHighlightNotes;
            this.isUseFilters = isUseFilters;
            this.isShowPercentages = isShowPercentages;
            implicitWeaknessSpark = weakSpark;
            implicitStrengthSpark = strongSpark;
        }

        /// <summary>
        /// Handles one hand: it checks authorization, counts the hand, gathers notes for every
        /// player, logs and publishes them, then signals handProcessed and, in Basic mode, computes
        /// scatter points. Any exception outside the per-player loop is logged twice and passed to
        /// FireError with originalHandText, which stays empty here.
        /// </summary>
        void NoteProcessor_handReady(object sender, HandReadyEventArgs e)
        {
            string originalHandText = "";
            try
            {
                // With neither game authorized the processor is stopped and noPermissions raised;
                // the method does not return here, so this hand still goes through the steps
                // below.
                if (!GlobalController.IsOmahaAuthorized && !GlobalController.IsHoldemAuthorized)
                {
                    this.Stop();
                    if (noPermissions != null)
                        noPermissions(this, new EventArgs());
                }

                ProcessedThisLoop++;
                ProcessedCount++;
                // Notes from all players in this hand are pooled here, so NotesFound gets one list
                // per hand.
                List<NoteDetails> list = new List<NoteDetails>();
                foreach (TablePlayer p in e.Hand.PlayersByName.Values)
                {
                    DateTime startTime = DateTime.Now;
                    try
                    {
                        // Names are compared in lower case, so list entries match only when stored
                        // in lower case. An empty VIP list admits everyone, a non-empty one admits
                        // only its members, and the black list is then checked on top of it.
                        if (isUseFilters)
                        {
                            if (vipList.Count > 0 && !vipList.Contains(p.Name.ToLower()))
                            {
                                Logger.WriteLog("player " + p.Name + " is not on the VIP list", false);
                                continue;
                            }
                            if (blackList.Contains(p.Name.ToLower()))
                            {
                                Logger.WriteLog("player " + p.Name + " is on the black list", false);
                                continue;
                            }
                        }
                        // p.CurrentHand is this player's PlayerHand in the current hand, and every
                        // read definition is applied to it.
                        list.AddRange(GetPlayerNotes(p.CurrentHand, Definitions, colorDefinitions, base.Databases, isSortNotesByStreet, model));
                        if (p.IsHero && announceHero != null)
                        {
                            // A zero ID means the player row hasn't been resolved yet, so it is
                            // looked up through the player library against the current database.
                            int plyId = p.Player.Id;
                            if (plyId == 0)
                            {
                                //lazy init of hero ply
                                plyId = GlobalController.PlayerLibrary.GetPlayer(p.Name, p.Player.Site, base.CurrentDatabase).Id;

                            }
                            if (announceHero != null)
                                announceHero(this, new AnnounceHeroEventArgs() { ID = plyId });

                        }
                        // Time is measured per player and added to the global counter in seconds;
                        // a player whose notes throw is logged and skipped without adding any
                        // time.
                        TimeSpan runTime = DateTime.Now - startTime;
                        GlobalController.TimeApplyingDefinitions += (decimal)runTime.TotalSeconds;

                    }
                    catch (Exception ex)
                    {
                        Logger.WriteError("error gathering notes for player " + p.Name + " in hand " + e.Hand.HandNumber + ": " + ex.Message + "\r\n" + ex.StackTrace);
                    }
                }

                Logger.WriteLog("for hand: " + e.Hand.HandNumber + " ID " + e.Hand.ID + ": " + list.Count + " notes were found", false);
                if (list.Count > 0)
                {
                    {
                        // The detailed per-note dump is built only when global logging is on,
                        // because it turns every note into a string.
                        if (GlobalController.IsLogging)
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("for hand: " + e.Hand.HandNumber + " ID " + e.Hand.ID + ": " + list.Count + " notes were found\r\n");
                            foreach (NoteDetails detail in list)
                            {
                                sb.Append(detail.PlayerName + " hand " + e.Hand.HandNumber + ": " + detail.ToString() + "\r\n");

                            }
                            Logger.WriteLog(sb.ToString(), false);
                        }
                        NotesFound(list, e.Hand);
                    }
                }
                // Raised with an empty list for every hand that gets this far, so listeners can
                // track progress separately from notesFound.
                if (handProcessed != null)
                    handProcessed(this, new NotesFoundEventArgs(new List<NoteDetails>(), e.Hand));

                // Scatter points are computed only in Basic application mode.
                if (GlobalController.ApplicationMode == ApplicationMode.Basic)
                {//compute the scatter points
                    ProcessScatterPoints(e.Hand);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog("NoteProcessor_handReady exception: " + ex.Message + "\r\n" + ex.StackTrace, false);
                Logger.WriteError("NoteProcessor_handReady exception: " + ex.Message + "\r\n" + ex.StackTrace);
                FireError(ex, originalHandText);
            }
        }

        /// <summary>
        /// Does nothing in this class; it is a hook that subclasses can override, called once per
        /// hand in Basic mode.
        /// </summary>
        protected virtual void ProcessScatterPoints(Hand hand)
        {

        }
        /// <summary>
        /// Default publishing step: it raises notesFound with the hand's notes, and subclasses can
        /// replace it to handle the notes another way.
        /// </summary>
        protected virtual void NotesFound(List<NoteDetails> notes, Hand hand)
        {
            if (notesFound != null)
                notesFound(this, new NotesFoundEventArgs(notes, hand));
        }

        /// <summary>
        /// given a playerHand, retrieve any applicable NoteDetails
        /// </summary>
        /// <param name="definitions">Definitions defined by the user</param>
        public List<NoteDetails> GetPlayerNotes(PlayerHand ph, ObservableCollection<ReadDescription> definitions, List<ColorDefinition> colorDefinitions, 
            List<AbstractPostgre> databases, bool isSortNotesByStreet, CaddyModel model)
        {
            // Applies every definition once to one player's hand and returns a note for each read
            // that hit, plus failed reads kept as opportunities. A definition whose ID was already
            // seen in this call is skipped, so duplicates in the collection run only once.
            List<NoteDetails> notes = new List<NoteDetails>();
            List<Guid> doneYet = new List<Guid>();
            foreach (ReadDescription definition in definitions)
            {
                if (!doneYet.Contains(definition.ID))
                {
                    doneYet.Add(definition.ID);
                    DateTime startTime = DateTime.Now;
                    try
                    {

                        string readStatus = "";
                        bool isShowOpportunities = false;
                        // Snapshot of the player's implicit strength and weakness flags for each
                        // street, stored on the note and used below for spark overrides.
                        ImplicitStrengthStatutes implicitStatus = new ImplicitStrengthStatutes()
                        {
                            IsFlopImplicitStrength = ph.IsFlopImplicitStrength,
                            IsFlopImplicitWeakness = ph.IsFlopImplicitWeakness,
                            IsTurnImplicitStrength = ph.IsTurnImplicitStrength,
                            IsTurnImplicitWeakness = ph.IsTurnImplicitWeakness,
                            IsRiverImplicitStrength = ph.IsRiverImplicitStrength,
                            IsRiverImplicitWeakness = ph.IsRiverImplicitWeakness
                        };


                        string guiltyParty = "";
                        // readStatus is logged as the output when the read fails;
                        // isShowOpportunities feeds the skip test below, and guiltyParty is copied
                        // onto the note.
                        bool retVal = definition.GetReadFromHand(ph, colorDefinitions, databases, false, out readStatus, out
                            isShowOpportunities, out guiltyParty, false);
                        if (retVal && (GlobalController.IsVerboseLogging || definition.IsLogDefinition))
                        {
                            Logger.WriteLog("Definition: " + definition.Name + " Player: " + ph.TablePlayer.Name + " hand#: " + ph.Hand.HandNumber + " output: SUCCESS", true);
                            GlobalController.RequestGlobalLog("Definition: " + definition.Name + " Player: " + ph.TablePlayer.Name + " hand#: " + ph.Hand.HandNumber + " output: SUCCESS");
                        }
                        else if (GlobalController.IsVerboseLogging || definition.IsLogDefinition)
                        {
                            Logger.WriteLog("Definition: " + definition.Name + " Player: " + ph.TablePlayer.Name + " hand#: " + ph.Hand.HandNumber + " output: " + readStatus, true);
                            GlobalController.RequestGlobalLog("Definition: " + definition.Name + " Player: " + ph.TablePlayer.Name + " hand#: " + ph.Hand.HandNumber + " output: " + readStatus);
                        }
                        // Whatever the verbose settings are, reads for the single player named in
                        // TargetLogPlayer are always logged.
                        if (ph.TablePlayer.Name == GlobalController.TargetLogPlayer)
                        {
                            string successString = "SUCCESS";
                            if (!retVal)
                                successString = readStatus;
                            Logger.WriteLog("Definition: " + definition.Name + " Player: " + ph.TablePlayer.Name + " hand#: " + ph.Hand.HandNumber + " output: " + successString, true);
                        }
                        // A failed read is dropped unless both the read's isShowOpportunities
                        // output and the definition's IsShowOpportunities flag are true. A kept
                        // failure becomes a note with 0 instances and 1 opportunity.
                        if (!retVal && !isShowOpportunities)
                            continue;
                        else
                            if (!retVal && !definition.IsShowOpportunities)
                                continue;


                        NoteDetails det = new NoteDetails()
                        {
                            Prefix = definition.Category,
                            Text = definition.Output,
                            RawText = definition.Output,
                            ReadID = definition.ID.ToString(),
                            ShowOpportunities = definition.IsShowOpportunities,

                            Instances = retVal ? 1 : 0,
                            Opportunities = 1,

                            ErrorDescription = readStatus,
                            ImplicitStatus = implicitStatus,
                            GameType = ph.Hand.GameType,
                            TableType = ph.Hand.Table.TableType,
                            GameSize = ph.Hand.GameSize,
                            PlayerName = ph.TablePlayer.Name,
                            Definition = definition,
                            Player = ph.TablePlayer.Player,
                            GuiltyParty = guiltyParty

                        };
                        det.ShowPrefix = true;

                        // A NoLimit game size is stored on the note as SixMax.
                        if (det.GameSize == GameSizes.NoLimit)
                            det.GameSize = GameSizes.SixMax;

                        // When the definition is split by players dealt, the note's game size
                        // becomes ThirteenPlayer and the first range holding the dealt count is
                        // recorded. For example, 6 dealt with ranges 2-4 and 5-9 stores 5 and 9.
                        // If no range matches, the note is dropped.
                        if (det.Definition.PlayerPartitionRanges.Count > 0)
                        {
                            bool isPartitionRangeSpecified = false;
                            det.GameSize = GameSizes.ThirteenPlayer;
                            foreach (PartitionRange p in det.Definition.PlayerPartitionRanges)
                            {
                                if (ph.Hand.PlayersDealtCount >= p.Minimum && ph.Hand.PlayersDealtCount <= p.Maximum)
                                {
                                    det.MinimumPlayerRange = p.Minimum;
                                    det.MaximumPlayerRange = p.Maximum;
                                    isPartitionRangeSpecified = true;
                                    break;
                                }
                            }
                            if (!isPartitionRangeSpecified)
                                continue;
                        }
                        // Same check for the average stack in big blinds, but the loop has no
                        // break, so when ranges overlap the last matching one is recorded; with no
                        // match the note is dropped.
                        if (det.Definition.AverageStackPartitionRanges.Count > 0)
                        {
                            bool isPartitionRangeSpecified = false;
                            foreach (PartitionRange p in det.Definition.AverageStackPartitionRanges)
                            {
                                if (ph.Hand.AverageStackInBigBlinds >= p.Minimum && ph.Hand.AverageStackInBigBlinds <= p.Maximum)
                                {
                                    det.MinimumAverageStackRange = p.Minimum;
                                    det.MaximumAverageStackRange = p.Maximum;
                                    isPartitionRangeSpecified = true;
                                }
                            }
                            if (!isPartitionRangeSpecified)
                                continue;
                        }

                        //if we've read this only once for this player, but just for scatter points shown, then definition stuff doesnt apply. ie. the instance is not a true instance!
                        if (ph.Hand != null && ph.Hand.ID > 0 && det.Instances > 0)
                        {
                            // Real instances record the hand ID as it is, while opportunity-only
                            // notes record it negated, so hand 812 becomes -812 and the two kinds
                            // can be told apart. Hands with an ID of 0 or below get no guilty
                            // hands.
                            det.GuiltyHands = new List<int>() { ph.Hand.ID };
                        }
                        else if (ph.Hand != null && ph.Hand.ID > 0 && det.Instances == 0)
                        {
                            det.GuiltyHands = new List<int>() { -ph.Hand.ID };
                        }

                        // A total of -1 is reset so that both the opportunity and instance totals
                        // start from zero.
                        if (definition.TotalOpportunities == -1)
                        {
                            definition.TotalOpportunities = 0;
                            definition.TotalInstances = 0;
                        }


                        if (ph.TablePlayer.Name == GlobalController.TargetLogPlayer)
                        {
                            Logger.WriteLog("CREATED NOTE for player: " + ph.TablePlayer.Name + " " + det.ToString() + " for hand: " + ph.Hand.HandNumber, true);
                        }

                        det.MinimumOccurrences = definition.MinimumOccurrences;
                        det.RequiredSuccessPercentage = definition.MinimumSuccessPercent;

                        // Only real instances get a spark override, and only for a street whose
                        // hand-range token appears in the output and whose setting is positive.
                        // The checks run in order, so a later match wins: weakness over strength
                        // on the same street, and river over turn over flop.
                        if (det.Instances > 0)
                        {
                            if (implicitStatus.IsFlopImplicitStrength && det.Definition.Output.Contains("$flophandrange") && model.Settings.ImplicitStrengthSparkValue > 0)
                                det.SparkOverride = model.Settings.ImplicitStrengthSparkValue;
                            if (implicitStatus.IsFlopImplicitWeakness && det.Definition.Output.Contains("$flophandrange") && model.Settings.ImplicitWeaknessSparkValue > 0)
                                det.SparkOverride = model.Settings.ImplicitWeaknessSparkValue;
                            if (implicitStatus.IsTurnImplicitStrength && det.Definition.Output.Contains("$turnhandrange") && model.Settings.ImplicitStrengthSparkValue > 0)
                                det.SparkOverride = model.Settings.ImplicitStrengthSparkValue;
                            if (implicitStatus.IsTurnImplicitWeakness && det.Definition.Output.Contains("$turnhandrange") && model.Settings.ImplicitWeaknessSparkValue > 0)
                                det.SparkOverride = model.Settings.ImplicitWeaknessSparkValue;
                            if (implicitStatus.IsRiverImplicitStrength && det.Definition.Output.Contains("$riverhandrange") && model.Settings.ImplicitStrengthSparkValue > 0)
                                det.SparkOverride = model.Settings.ImplicitStrengthSparkValue;
                            if (implicitStatus.IsRiverImplicitWeakness && det.Definition.Output.Contains("$riverhandrange") && model.Settings.ImplicitWeaknessSparkValue > 0)
                                det.SparkOverride = model.Settings.ImplicitWeaknessSparkValue;
                        }

                        // -1 marks that no hand strength was picked; in that case defSpark stays
                        // empty, TryParse fails and no SparkRange is set.
                        decimal used = -1;
                        // A spark override wins. Otherwise a spark is derived only for a real
                        // instance where the player showed down known hole cards, using the first
                        // token found in the output in the order cardrange, flop, turn, river.
                        if (det.Definition.UseCaddySpark && det.SparkOverride > 0)
                        {
                            det.SparkRange = new Dictionary<int, int>();
                            det.SparkRange.Add(det.SparkOverride, 1);
                        }
                        else if (det.Definition.UseCaddySpark && ph != null && ph.Stats.ShowedDown == 1 && !string.IsNullOrEmpty(ph.TablePlayer.MyHoleCards) && det.Instances > 0)
                        {
                            if (det.Definition.Output.Contains("$cardrange") && ph.HoleCards != 0)
                            {
                                // With hole cards known, the value is 170 minus their numeric
                                // value; for example, a HoleCards value of 20 gives 150.
                                used = 170 - (int)ph.HoleCards;
                            }
                            else if (det.Definition.Output.Contains("$cardrange"))
                                used = ph.PreflopHandStrength;
                            else if (det.Definition.Output.Contains("$flophandrange") && !string.IsNullOrEmpty(ph.Hand.FlopBoard))
                                used = ph.FlopHandStrength;
                            else if (det.Definition.Output.Contains("$turnhandrange") && !string.IsNullOrEmpty(ph.Hand.TurnBoard))
                                used = ph.TurnHandStrength;
                            else if (det.Definition.Output.Contains("$riverhandrange") && !string.IsNullOrEmpty(ph.Hand.RiverBoard))
                                used = ph.RiverHandStrength;


                            string defSpark = "";
                            if (used != -1)
                            {
                                // Both branches run the same expression. For a value below 1 such
                                // as 0.5, the result is "0".
                                if (used >= 1)
                                {
                                    // Keeps the integer digits of used, cutting where "." sits in
                                    // its two-decimal form. For example, 45 gives "45", 7 pads to
                                    // "70" and is cut back to "7", and 150.5 gives "150".
                                    defSpark = used.ToString().PadRight(2, '0').Substring(0, used.ToString("0.00").IndexOf("."));

                                }
                                else
                                {
                                    //tells us how many 0's come after the decimal - 1 so the array substring works
                                    defSpark = used.ToString().PadRight(2, '0').Substring(0, used.ToString("0.00").IndexOf("."));
                                }
                            }
                            // A value that parses becomes the single spark key, with weight 1.
                            int testInt = 0;
                            if (int.TryParse(defSpark, out testInt))
                            {
                                det.SparkRange = new Dictionary<int, int>();
                                det.SparkRange.Add(int.Parse(defSpark), 1);
                            }
                        }

                        // When sorting by street, the note text gets a [$gamesize] prefix ahead of
                        // the definition output.
                        if (isSortNotesByStreet)
                            det.Text = "[$gamesize]" + definition.Output;


                        notes.Add(det);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteError("error applying definition " + definition.Name + " to player " + ph.TablePlayer.Name + ": " + ex.Message + "\r\n" + ex.StackTrace);
                    }
                    finally
                    {
                        // This finally block also runs on every continue above, so skipped
                        // definitions still add their elapsed milliseconds to TotalRuntime unless
                        // IsSeek is set.
                        if (IsSeek == false)
                        {
                            TimeSpan totalRuntime = (DateTime.Now - startTime);
                            definition.TotalRuntime += (long)totalRuntime.TotalMilliseconds;
                        }
                    }
                }
                
            }
            // Notes come back in definition order, and the caller adds them to the hand's pooled
            // list.
            return notes;
        }

    }
}
