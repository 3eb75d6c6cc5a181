/*
 * Turns the notes found for each processed hand into stored player notes and UI events, and in
 * file mode also collects showdown scatter points. The base processor calls NotesFound for each
 * hand. It formats each note, picks the recipients (a prior guilty player, the enemy, every
 * bystander, or the acting player) and passes each one to PersistNote. PersistNote updates the
 * definition's running totals and writes through LockPersistNote, which uses one lock shared by
 * all instances. Hero, session, report, cyborg and wizard events are raised along the way, and a
 * persist request flushes pending inserts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RennoRio.Business;
using System.IO;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Threading;
using RennoRio.Business.Database;
using System.Collections.ObjectModel;

namespace NoteCaddy.Business
{
    /// <summary>
    /// Two constructors choose between normal (database) mode and file mode; only file mode hooks
    /// handProcessed, so scatter points are gathered only there.
    /// </summary>
    public class NoteTaker : NoteProcessor
    {
        /// <summary>
        /// Relays the base class's noPermissions event with this instance as the sender; see
        /// NoteTaker_noPermissions.
        /// </summary>
        public event EventHandler<EventArgs> noPermissions;
        /// <summary>
        /// Raised once per hand, after the note loop, with every SNG wizard note found in that
        /// hand.
        /// </summary>
        public event EventHandler<WizardRequestEventArgs> requestWizard;
        /// <summary>
        /// Raised for hero notes that were not redirected to another player, and only once
        /// PercentComplete reaches 100.
        /// </summary>
        public event EventHandler<PlayerTableNoteEventArgs> requestHeroTableNote;
        public event EventHandler<PlayerTableNoteEventArgs> requestSessionNote;
        /// <summary>
        /// Raised the first time a note matches (Instances of 1), once more than 95 percent is
        /// processed, and only when the definition has some popup setting.
        /// </summary>
        public event EventHandler<CaddyReportEventArgs> caddyReportItemReady;
        public event EventHandler<CyborgNoteEventArgs> cyborgNoteReady;
        /// <summary>
        /// Static, so this one lock serializes database note writes across every NoteTaker
        /// instance, not just this one.
        /// </summary>
        static object noteLock = new object();
        /// <summary>
        /// Static, and replaced with a fresh collection in Stop.
        /// </summary>
        static BlockingCollection<string> lockedPlayers = new BlockingCollection<string>();
        /// <summary>
        /// Static; NoteTaker_requestPersist waits for it to drain before flushing, and Stop
        /// replaces it with an empty queue.
        /// </summary>
        static ConcurrentQueue<QueuedNote> queuedNotes = new ConcurrentQueue<QueuedNote>();
        /// <summary>
        /// Reports zero until a Streamer exists.
        /// </summary>
        public long TotalHands
        {
            get
            {
                return Streamer == null ? 0 : Streamer.TotalHands;
            }
        }

        public long TotalProcessed
        {
            get
            {
                return Streamer == null ? 0 : Streamer.TotalProcessed;
            }
        }

        /// <summary>
        /// Counts every note passed to NotesFound, including wizard notes that are skipped rather
        /// than persisted.
        /// </summary>
        public int NotesAdded { get; private set; }
        /// <summary>
        /// Builds a status line from the streamer state and needs Streamer to be set. Example: with
        /// 500 of 2000 processed and under 100 percent, it returns the 'Processing hand 500 of
        /// 2000(ESTIMATED)' text, followed by the notes count, the database name and hands per
        /// second to two decimals.
        /// </summary>
        public string LongStatus
        {
            get
            {
                switch (Streamer.State)
                {
                    case StreamStates.StartingUp:
                        return "Gathering hands to be imported.  Depending on your disk speed and database size, this could take several minutes...";

                    case StreamStates.Processing:
                        {
                            // At 100 percent the text depends only on whether any notes were
                            // added.
                            if (PercentComplete == 100)
                            {
                                if (NotesAdded > 0)
                                    return "Finished.  Notes added: " + NotesAdded;
                                else
                                    return "All hands processed";
                            }
                            else
                                return "Processing hand " + Streamer.TotalProcessed + " of " + Streamer.TotalHands +
                                    "(ESTIMATED).  Notes added: " + NotesAdded +
                                    "\r\nDatabase: " + CurrentDatabase.Name + " " + "hands per second: " + HandsPerSecond.ToString("0.00");

                        }

                    case StreamStates.Finished:
                        return "Finished.  Notes added: " + NotesAdded;
                }

                // Any other streamer state gives an empty status.
                return "";
            }
        }

        object locker = new object();

        /// <summary>
        /// Normal mode constructor
        /// </summary>
        public NoteTaker(CaddyModel model, int threadCount, ObservableCollection<ReadDescription> noteDefinitions, NoteFormatter noteFormatter, List<AbstractPostgre> databases, 
            bool isResume, bool isLogging, bool isUseFilters, bool isTournamentHands, bool isCashHands, List<Sites> allowedSites, List<decimal> allowedStakes, 
            List<string> vipList, List<string> blackList, List<ColorDefinition> colorDefinitions, 
            bool isSortNotesByStreet, bool isProcessHeroReads, bool isPt3Compression, bool isHighlightNotes, bool isShowPercentages, bool isSeparateGroupsWithSpace, bool isProcessHoldem, bool isProcessOmaha, bool isTurboMode, 
            DateTime minimumDate, DateTime maximumDate, int weakSpark, int strongSpark, bool isEmbedded, bool isUpdateLastHandsProcessed) :
                base(model, threadCount, noteDefinitions, databases, isResume, isLogging, isUseFilters, isTournamentHands, isCashHands, allowedSites, allowedStakes, vipList, blackList,
                    colorDefinitions, isSortNotesByStreet, isProcessHeroReads, isPt3Compression, isHighlightNotes, isShowPercentages, isSeparateGroupsWithSpace, isProcessHoldem, isProcessOmaha, isTurboMode,
                    minimumDate, maximumDate, weakSpark, strongSpark, isEmbedded, true)

        {
            // NotesFound uses this formatter to build each note's display text.
            this.noteFormatter = noteFormatter;
            Logger.WriteLog("starting database note creation with: " + noteDefinitions.Count + " definitions", false);  

            // Both constructors attach these handlers; requestPersist comes from the base
            // processor and triggers the insert flush.
            requestPersist += NoteTaker_requestPersist;
            base.noPermissions += NoteTaker_noPermissions;

            // When set, each persist also records the last hand processed for each game type.
            this.isUpdateLastHandsProcessed = isUpdateLastHandsProcessed;
        }

        DispatcherTimer tmrCheckForNewHands;
        Thread processQueue;
        NoteFormatter noteFormatter;
        /// <summary>
        /// Only the normal-mode constructor assigns this, so in file mode it stays false and no
        /// last-hand markers are saved.
        /// </summary>
        bool isUpdateLastHandsProcessed;

        //Normal mode: refresh the last processed hands for all permutations of holdem/omaha tournament/cash
        void tmrCheckForNewHands_Tick(object sender, EventArgs e)
        {
            // Does nothing until processing reaches 100 percent; after that, each tick copies the
            // database's markers into the four current-hand properties.
            if (PercentComplete == 100)
            {
                // One call returns the last processed hand for each of the four holdem/omaha
                // cash/tournament combinations.
                AbstractPostgre.MaxHands hands = CurrentDatabase.GetLastHandsProcessed();
                CurrentHoldemCash = hands.HoldemCash;
                CurrentHoldemTournament = hands.HoldemTournament;
                CurrentOmahaCash = hands.OmahaCash;
                CurrentOmahaTournament = hands.OmahaTournament;
            }
        }        

        /// <summary>
        /// File mode constructor
        /// </summary>
        public NoteTaker(CaddyModel model, List<AbstractPostgre> databases, int threadCount, ObservableCollection<ReadDescription> noteDefinitions,
            bool isLogging, DirectoryInfo directory,
            List<ColorDefinition> colorDefinitions, bool isSortNotesByStreet,
            bool isProcessHeroReads, bool isPt3Compression, bool isHighlightNotes, bool isShowPercentages, bool isSeparateGroupsWithSpace, int weakSpark, int strongSpark, bool isEmbedded, NoteFormatter noteFormatter)
            : base(model, databases, threadCount, noteDefinitions, isLogging, directory, colorDefinitions,
             isSortNotesByStreet, isProcessHeroReads, isPt3Compression, isHighlightNotes, isShowPercentages, isSeparateGroupsWithSpace, weakSpark, strongSpark, isEmbedded)
        {
            this.noteFormatter = noteFormatter;
            Logger.WriteLog("starting file note creation with: " + noteDefinitions.Count + " definitions", false);

            requestPersist += NoteTaker_requestPersist;
            base.noPermissions += NoteTaker_noPermissions;
            // Unlike the normal-mode constructor, this one hooks handProcessed so that scatter
            // points can be gathered.
            handProcessed += NoteTaker_handProcessed;
        }

        void NoteTaker_handProcessed(object sender, NotesFoundEventArgs e)
        {
            // Scatter points are built only in the preflop charts application mode; in any other
            // mode, processed hands are ignored here.
            if (GlobalController.ApplicationMode == ApplicationMode.PreflopCharts)
                ProcessScatterPoints(e.Hand);
        }

        protected override void ProcessScatterPoints(Hand hand)
        {
            // Uses only players who reached showdown (ShowedDown of 1) with known hole cards,
            // because each point records the player's hand strength.
            foreach (TablePlayer player in hand.PlayersByName.Values.Where(p => p.CurrentHand.Stats.ShowedDown == 1 && !String.IsNullOrEmpty(p.MyHoleCards)))
            {
                // Looks the player up against the first model database; a player who is not found
                // there gets no points.
                Player dbPlayer = GlobalController.PlayerLibrary.GetPlayer(player.Player.Name, player.Player.Site, model.Databases[0]);

                if (dbPlayer != null)
                {

                    #region preflop
                    
                    //Now process preflop
                    foreach (PreflopAction action in player.CurrentHand.PreFlopActions)
                    {
                        // Only call or raise reactions become points, and any other reaction is
                        // skipped. The preflop strength is scaled before integer division.
                        // Example: a strength of 84.5 gives (int)(8450) / 169 = 50.
                        if (action.MyReaction.In(TableActions.Call, TableActions.Raise))
                        {
                            //The bare minimum for a scatter point
                            ScatterPoint point = new ScatterPoint() { HandID = hand.ID, PotRatio = action.PotRatio, Street = ActionStreets.Preflop, Strength = (int)(player.CurrentHand.PreflopHandStrength * 100) / 169, };

                            //Get rid of the call/raise differentiation on PF
                            if (action.MyAction.In(PreflopActions.Bet, PreflopActions.Push, PreflopActions.CBet, PreflopActions.MinBet))
                            {
                                //We can only distinguish Preflop but it is the defacto standard
                                if (player.CurrentHand.PreFlopActions.Count > 1 && action == player.CurrentHand.PreFlopActions.Last())
                                {
                                    // Takes the amount of the player's second-to-last preflop
                                    // action for the ratio below; the Count > 1 check guarantees
                                    // that index exists.
                                    decimal preflopColdCall = player.CurrentHand.PreFlopActions[player.CurrentHand.PreFlopActions.Count() - 2].Amount;
                                    // Recomputes PotRatio for the player's final preflop action.
                                    // Example: Amount 9, LastBetAmount 3, PotSize 4.5 and
                                    // preflopColdCall 3 give 9 / (9 + 4.5 - 3 - 3) = 9 / 7.5 =
                                    // 1.2.
                                    point.PotRatio = action.Amount / ((action.LastBetAmount * 3) + action.PotSize - action.LastBetAmount - preflopColdCall);
                                }

                                // Bet, push, cbet and min-bet preflop actions are recorded as
                                // non-raises; every other preflop call or raise is recorded with
                                // IsRaise true.
                                point.IsRaise = false;
                            }
                            else
                                point.IsRaise = true;

                            // Points are dropped when the player's ScatterPoints list is null.
                            if (dbPlayer.ScatterPoints != null)
                                dbPlayer.ScatterPoints.Add(point);
                        }
                    }
                    #endregion
                    #region postflop
                    //NOTE: we can skip the RoundStartActions because the notion of who raised first is not avaialble since all of them partake.

                    //Now flop
                    foreach (PostflopAction action in player.CurrentHand.FlopActions)
                    {
                        // Postflop points keep the street hand strength cast to int without the
                        // preflop scaling, and IsRaise follows the reaction directly.
                        if (action.MyReaction.In(TableActions.Call, TableActions.Raise))
                        {
                            //The bare minimum for a scatter point
                            ScatterPoint point = new ScatterPoint() { HandID = hand.ID, PotRatio = action.PotRatio, Street = ActionStreets.Flop, Strength = (int)(player.CurrentHand.FlopHandStrength) };

                            point.IsRaise = action.MyReaction == TableActions.Raise;

                            if (dbPlayer.ScatterPoints != null)
                                dbPlayer.ScatterPoints.Add(point);
                        }
                    }

                    //Now turn
                    foreach (PostflopAction action in player.CurrentHand.TurnActions)
                    {
                        // Same rules as the flop loop, applied to turn actions and turn strength.
                        if (action.MyReaction.In(TableActions.Call, TableActions.Raise))
                        {
                            //The bare minimum for a scatter point
                            ScatterPoint point = new ScatterPoint() { HandID = hand.ID, PotRatio = action.PotRatio, Street = ActionStreets.Turn, Strength = (int)(player.CurrentHand.TurnHandStrength) };

                            point.IsRaise = action.MyReaction == TableActions.Raise;

                            if (dbPlayer.ScatterPoints != null)
                                dbPlayer.ScatterPoints.Add(point);
                        }
                    }

                    //Now river
                    foreach (PostflopAction action in player.CurrentHand.RiverActions)
                    {
                        // Same rules as the flop loop, applied to river actions and river
                        // strength.
                        if (action.MyReaction.In(TableActions.Call, TableActions.Raise))
                        {
                            //The bare minimum for a scatter point
                            ScatterPoint point = new ScatterPoint() { HandID = hand.ID, PotRatio = action.PotRatio, Street = ActionStreets.River, Strength = (int)(player.CurrentHand.RiverHandStrength) };

                            point.IsRaise = action.MyReaction == TableActions.Raise;

                            if (dbPlayer.ScatterPoints != null)
                                dbPlayer.ScatterPoints.Add(point);
                        }
                    }
                    #endregion

                    // Stamped whenever the player is found, even if no point was added for this
                    // hand.
                    dbPlayer.LastScatterModified = DateTime.Now;
                }
            }
        }

        void NoteTaker_requestPersist(object sender, EventArgs e)
        {
            Logger.WriteLog("persist requested", false);
            // Polls every 10 ms, with no timeout, until the shared queue is empty; only then are
            // pending inserts flushed.
            while (queuedNotes.Count > 0)
                Thread.Sleep(10);

            // Writes the inserts buffered by the current database; the batch-insert setting
            // decides how they are written.
            CurrentDatabase.ProcessPendingInserts(model.Settings.IsDisableBatchInserts);

            if (isUpdateLastHandsProcessed)
            {
                // The markers come from the streamer's current values, not from the fields that
                // the tick handler refreshes.
                CurrentDatabase.SetLastProcessedHands(Streamer.CurrentHoldemCash, Streamer.CurrentHoldemTournament, Streamer.CurrentOmahaCash, Streamer.CurrentOmahaTournament);
            }
        }

        //Responsible for producing output for a player and database- no GUI code here
        protected override void NotesFound(List<NoteDetails> notes, Hand hand)
        {
            try
            {
                // Records whether a wizard note was seen in this hand. Every wizard note is
                // skipped in the loop either way and is handled together after it.
                bool isWizardPlayed = false;

                foreach (NoteDetails note in notes)
                {
                    bool persist = false;

                    // Counted before routing, so skipped wizard notes and notes that never get
                    // persisted are included.
                    this.NotesAdded++;
                    // The indexer throws if the note's player is not at the table; the outer catch
                    // then logs the error, and the rest of this hand's notes are not processed.
                    TablePlayer tp = hand.PlayersByName[note.PlayerName];
                    // The text is formatted once from the acting player's hand and reused for
                    // every recipient, including bystander copies.
                    note.Text = noteFormatter.GetFormattedOutput(note, tp.CurrentHand);

                    note.ToString();

                    if (note.Definition.IsCyborgNote == false)
                    {
                        string playerName = "";
                        bool isGuiltyPartyFound = false;
                        List<Player> recipients = new List<Player>();

                        //Only one of these is allowed per result parse
                        if (note.Definition.IsSNGWizard)
                        {
                            // Both branches continue, so no wizard note is persisted or reported
                            // inside this loop.
                            if (isWizardPlayed)
                                continue;

                            isWizardPlayed = true;

                            continue;
                        }

                        //We need to check to see if this is a "give to previous player" type note before we finish off this one
                        foreach (PreviousPreflopAction previousPlayer in note.Definition.PreviousPreflopactions)
                        {
                            // Only the first previous action flagged to receive the note decides.
                            // If the guilty party is not seated, the loop stops without
                            // persisting, and routing falls through to the enemy, bystander or
                            // acting-player cases.
                            if (previousPlayer.IsGiveNoteToThisPlayer && !string.IsNullOrEmpty(note.GuiltyParty))
                            {
                                if (!hand.PlayersByName.ContainsKey(note.GuiltyParty))
                                    break;

                                PersistNote(note, hand.PlayersByName[note.GuiltyParty], hand, out persist);
                                recipients.Add(hand.PlayersByName[note.GuiltyParty].Player);

                                playerName = note.GuiltyParty;
                                isGuiltyPartyFound = true;

                                break;
                            }
                        }

                        //Basically if we did not have to give this note to the enemy OR a prior player and...
                        //  we did not have to give this note to the enemy...
                        if (!isGuiltyPartyFound)
                        {
                            // The enemy route persists nothing when the hand has no EnemyPlayer.
                            if (note.Definition.IsGiveNoteToEnemy)
                            {
                                if (tp.CurrentHand.EnemyPlayer != null)
                                {
                                    Player TheEnemy = tp.CurrentHand.EnemyPlayer.Player;

                                    // A non-positive Id marks a player not yet resolved from the
                                    // database. The library lookup replaces that player when
                                    // found, and otherwise the original object is kept. Writing
                                    // the result back to EnemyPlayer lets later code see the
                                    // resolved player.
                                    if (TheEnemy.Id <= 0)
                                        TheEnemy = GlobalController.PlayerLibrary.GetPlayer(tp.CurrentHand.EnemyPlayer.Player.Name, tp.CurrentHand.EnemyPlayer.Player.Site, CurrentDatabase) ?? TheEnemy;
                                    tp.CurrentHand.EnemyPlayer.Player = TheEnemy;

                                    playerName = TheEnemy.Name;
                                    PersistNote(note, tp.CurrentHand.EnemyPlayer, hand, out persist);
                                    recipients.Add(tp.CurrentHand.EnemyPlayer.Player);
                                    
                                }
                            }
                            else if (note.Definition.IsBystanderNote)
                            {
                                // Every other seated player gets a separate copy; playerName ends
                                // up as the last bystander visited.
                                foreach (TablePlayer bystander in tp.CurrentHand.Hand.PlayersByName.Values)
                                {
                                    if (bystander != tp)
                                    {
                                        playerName = bystander.Name;
                                        // Each copy gets its own Player, a new GuiltyHands list
                                        // and a new SparkRange dictionary, so the copies do not
                                        // share those collections. Definition and the other
                                        // reference fields are shared, so the definition totals
                                        // grow with each copy.
                                        NoteDetails copy = new NoteDetails()
                                        {
                                            Prefix = note.Prefix,
                                            Text = note.Text,
                                            RawText = note.RawText,
                                            ReadID = note.ReadID,

                                            ShowOpportunities = note.ShowOpportunities,
                                            Instances = note.Instances,
                                            Opportunities = note.Opportunities,

                                            ErrorDescription = note.ErrorDescription,
                                            ImplicitStatus = note.ImplicitStatus,
                                            GameType = note.GameType,
                                            TableType = note.TableType,
                                            GameSize = note.GameSize,
                                            PlayerName = note.PlayerName,
                                            Definition = note.Definition,

                                            Player = bystander.Player,
                                            GuiltyParty = note.GuiltyParty,

                                            LastHand = note.LastHand,

                                            MinimumOccurrences = note.MinimumOccurrences,
                                            GuiltyHands = new List<int>(note.GuiltyHands.ToArray()),
                                            SparkRange = note.SparkRange == null ? null : new Dictionary<int, int>(note.SparkRange),
                                            SparkOverride = note.SparkOverride,

                                            OutputTokens = note.OutputTokens,
                                            OLD_ID = note.OLD_ID,

                                            RequiredSuccessPercentage = note.RequiredSuccessPercentage,
                                            ShowPercentage = note.ShowPercentage,

                                            MinimumAverageStackRange = note.MinimumAverageStackRange,
                                            MaximumAverageStackRange = note.MaximumAverageStackRange,
                                            MinimumPlayerRange = note.MinimumPlayerRange,
                                            MaximumPlayerRange = note.MaximumPlayerRange
                                        };

                                        PersistNote(copy, bystander, hand, out persist);
                                        recipients.Add(bystander.Player);
                                    }
                                }
                            }
                            //let's see if we should include the note to the hero...
                            else if (!tp.IsHero || isProcessHeroReads)
                            {
                                // The acting player receives the note unless that player is the
                                // hero and hero reads are turned off.
                                PersistNote(note, tp, hand, out persist);
                                recipients.Add(tp.Player);
                                playerName = tp.Name;
                            }
                        }

                        //Handle reporting hero notes to the 5 table caddy
                        if (tp.IsHero && requestHeroTableNote != null && !note.Definition.IsBystanderNote && !note.Definition.IsCyborgNote && !note.Definition.IsGiveNoteToEnemy && !isGuiltyPartyFound && PercentComplete == 100)
                        {
                            // Reached for hero notes that were not redirected to a guilty party,
                            // an enemy or bystanders, once processing is at 100 percent; the event
                            // fires even when hero reads are not persisted.
                            string tableName = hand.Table.Name;

                            note.LastHand = hand;

                            playerName = tp.Name;

                            // An unsaved hero (Id not positive) is replaced with the library
                            // lookup result before the event is raised.
                            if (tp.Player.Id <= 0)
                                tp.Player = GlobalController.PlayerLibrary.GetPlayer(tp.Player.Name, tp.Player.Site, CurrentDatabase);

                            requestHeroTableNote(this, new PlayerTableNoteEventArgs(tableName, note, tp));
                        }

                        //Handle reporting session notes to the main form
                        if (model.Settings.IsUseSessionNotes && requestSessionNote != null && !note.Definition.IsBystanderNote && !note.Definition.IsCyborgNote && !note.Definition.IsGiveNoteToEnemy && !isGuiltyPartyFound && PercentComplete == 100)
                        {
                            // Uses the same filter as the hero event, but for any acting player,
                            // and only when session notes are enabled in the settings.
                            string tableName = hand.Table.Name;

                            note.LastHand = hand;

                            playerName = tp.Name;

                            if (tp.Player.Id <= 0)
                                tp.Player = GlobalController.PlayerLibrary.GetPlayer(tp.Player.Name, tp.Player.Site, CurrentDatabase);

                            requestSessionNote(this, new PlayerTableNoteEventArgs(tableName, note, tp));
                        }

                        // Totals are added once per recipient, so a note given to three bystanders
                        // adds the original note's NetBigBlinds three times; for example, 2.5 adds
                        // 7.5 to TotalNetBigBlinds.
                        foreach (Player p in recipients)
                        {
                            if (note.Definition.IsLogDefinition)
                            {
                                try
                                {
                                    Logger.WriteLog("Player: " + p.Name + " was a recipient of note: " + note.ToString(), true);
                                }
                                catch { }
                            }

                            try
                            {
                                // Adds the first key that SparkRange enumerates and bumps the
                                // matching instance count; failures here are swallowed so that the
                                // other recipients are still counted.
                                if (note.Instances > 0 && note.Definition.UseCaddySpark && note.SparkRange != null && note.SparkRange.Count > 0)
                                {
                                    note.Definition.TotalStrength += note.SparkRange.First().Key;
                                    note.Definition.StrengthInstances++;
                                }

                                note.Definition.TotalNetBigBlinds += note.NetBigBlinds;
                            }
                            catch { }
                        }

                        //2010/09/13 The player has a meaningful Calling Card now alert 5 table caddy...
                        if (note.Instances == 1 && caddyReportItemReady != null && PercentComplete > 95 && !note.Definition.IsBystanderNote &&
                            (note.Definition.IsShowInNotesPopup || !string.IsNullOrEmpty(note.Definition.DefaultPopup) || note.Definition.ManuallySetPopups.Count > 0))
                        {
                            // Passes the last name assigned to playerName above, which is empty
                            // when the note went to no one.
                            caddyReportItemReady(this, new CaddyReportEventArgs(hand, note, playerName));
                        }

                        // #Cyborg
                    }
                    else if (cyborgNoteReady != null && note.Instances > 0)
                    {
                        // Cyborg notes are not persisted here. They are only raised, and only when
                        // they matched at least once and a handler is attached.
                        if (tp.Player.Id <= 0)
                            tp.Player = GlobalController.PlayerLibrary.GetPlayer(tp.Player.Name, tp.Player.Site, CurrentDatabase);

                        note.LastHand = hand;

                        cyborgNoteReady(this, new CyborgNoteEventArgs(note, tp));
                    }
                }

                //2010/12/03 if we parsed a NoteWizard note and there are multiple, enumerate all but only show the LAST betting amounts regardless
                if (notes.Where(n => n.Definition.IsSNGWizard).Count() > 0 && requestWizard != null)
                    requestWizard(this, new WizardRequestEventArgs(hand, new List<NoteDetails>(notes.Where(n => n.Definition.IsSNGWizard))));
            }
            catch (Exception ex)
            {
                // Logging failures are swallowed too, so an error never leaves NotesFound.
                try
                {
                    Logger.WriteError("error writing note: " + ex.Message + "\r\n" + ex.StackTrace);
                }
                catch { }
            }
        }

        /// <summary>
        /// Updates the definition's opportunity and instance totals and the note's net big blinds
        /// before writing, so these count even when no database accepts the note. Example: a
        /// NetAmount of -1.50 at a BigBlind of 0.50 adds -3 to NetBigBlinds.
        /// </summary>
        public bool PersistNote(NoteDetails note, TablePlayer tp, Hand hand, out bool isMetRequirements)
        {
            bool isSuccess = false;
            isMetRequirements = false;

            note.Definition.TotalOpportunities += note.Opportunities;
            note.Definition.TotalInstances += note.Instances;
            note.NetBigBlinds += tp.CurrentHand.Stats.NetAmount / hand.BigBlind;

            // HEM databases, or any database when PT3 compression is off, take the note directly.
            // Otherwise the note goes to the first non-HEM database that already knows the player,
            // or to none if no database does. The result is true only on the direct branch.
            if (CurrentDatabase.IsHem || !isPt3Compression)
            {
                this.LockPersistNote(tp, CurrentDatabase, note);
                isSuccess = true;
            }
            else
            {
                //2010/09/26 Allow a specified "site" database to parse this known player on another DB, if it exists
                foreach (AbstractPostgre database in Databases)
                {
                    if (!database.IsHem && GlobalController.PlayerLibrary.GetPlayer(tp.Name, tp.Player.Site, database) != null)
                    {
                        this.LockPersistNote(tp, database, note);
                        break;
                    }
                }
            }

            // Both timestamps are set one second ahead of the current time.
            note.LastModified = DateTime.Now.AddSeconds(1);
            tp.Player.LastNotesModified = DateTime.Now.AddSeconds(1);

            if (note.Definition.IsLogDefinition)
            {
                Logger.WriteLog("Note: " + note.ToString() + " attempted to add for player: " + tp.Name + " success: " + isSuccess, true);
            }

            return isSuccess;
        }

        public override void Stop()
        {
            base.Stop();

            // These collections are static, so replacing them resets them for every NoteTaker
            // instance.
            lockedPlayers = new BlockingCollection<string>();
            queuedNotes = new ConcurrentQueue<QueuedNote>();

            if (processQueue != null)
                processQueue.Abort();
        }

        /// <summary>
        /// Pairs a note with its recipient and the target database.
        /// </summary>
        private class QueuedNote
        {
            public TablePlayer TablePlayer { get; set; }
            public NoteDetails NoteDetails { get; set; }
            public AbstractPostgre Database { get; set; }
        }

        bool LockPersistNote(TablePlayer tp, AbstractPostgre database, NoteDetails nd)
        {
            bool isSuccess = false;

            try
            {
                // Display settings are copied onto the database object on every call, before the
                // write.
                database.IsHighlight = isHighlightNotes;
                database.IsSeparateGroupsWithSpace = isSeparateGroupsWithSpace;

                bool isLocked = false;
                
                try
                {
                    // The ref overload sets isLocked only once the lock is taken, so the finally
                    // block releases it only if it was acquired.
                    Monitor.Enter(noteLock, ref isLocked);

                    DateTime start = DateTime.Now;
                    // Waits in 10 ms steps while the database reports a save in progress; after
                    // more than one minute it clears IsSaving itself and writes anyway. The wait
                    // holds noteLock, so other writers wait as well.
                    while (database.IsSaving)
                    {
                        Thread.Sleep(10);
                        TimeSpan diff = DateTime.Now - start;

                        if (diff.TotalMinutes > 1)
                        {
                            database.IsSaving = false;
                            break;
                        }
                    }

                    // The site comes from the hand's table, not from the player record.
                    database.PersistRead(tp.Player, tp.CurrentHand.Hand.Table.Site, nd, true);
                }
                finally
                {
                    if (isLocked)
                        Monitor.Exit(noteLock);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so PersistNote carries on to its
                // timestamps and logging.
                Logger.WriteError("error persisting note: " + ex.Message + "\r\n" + ex.StackTrace);
            }


            return isSuccess;
        }


        /// <summary>
        /// Re-raises the event under this class's own noPermissions, and only if a subscriber is
        /// attached.
        /// </summary>
        void NoteTaker_noPermissions(object sender, EventArgs e)
        {
            if (noPermissions != null)
                noPermissions(this, new EventArgs());
        }

    }
}
