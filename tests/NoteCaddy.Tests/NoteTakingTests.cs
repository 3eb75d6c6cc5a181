/*
 * Runs the full note-taking pipeline against a test database. Hands are imported as text, a model
 * is built from definition files saved to a fresh folder, and note taking runs in the background
 * while each test polls with WaitFor until the database or an event shows the result. Progress is
 * read as the last processed Hold'em cash hand id and compared with the id the database gave a
 * game number. Dispose stops any running note taker and restores the static GlobalController
 * settings the tests change, so one test's mode or permission does not carry into the next.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using NoteCaddy.Business;
using RennoRio.Business;
using RennoRio.Business.Database;
using Xunit;

namespace NoteCaddy.Tests
{
    public class NoteTakingTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own database and definitions
        /// folder.
        /// </summary>
        private readonly TestDatabase db = new TestDatabase();
        private readonly string folder = ModelBehindGate.NewFolder();
        private CaddyModel model;

        /// <summary>
        /// A 6-max cash hand: bob opens, carol (hero) 3-bets, bob calls, carol bets flop and turn.
        /// </summary>
        private static string Hand(int number)
        {
            // The minute is 10 plus number modulo 40, which stays within 10 to 49. The hero puts
            // in 9 preflop and 10 on the flop, has the uncalled turn bet returned and collects
            // 39.50, a net of 20.50. At the one-unit big blind that is the 20.5 asserted later.
            return "PokerStars Hand #" + number + ": Hold'em No Limit ($0.50/$1.00 USD) - 2026/11/02 20:" + (10 + number % 40) + ":00 ET\n" +
                "Table 'Check I' 6-max Seat #3 is the button\nSeat 1: alice ($100 in chips)\nSeat 2: bob ($80 in chips)\n" +
                "Seat 3: carol ($120 in chips)\nSeat 4: dave ($100 in chips)\ndave: posts small blind $0.50\nalice: posts big blind $1\n" +
                "*** HOLE CARDS ***\nDealt to carol [Kh Kd]\nbob: raises $2 to $3\ncarol: raises $6 to $9\ndave: folds\nalice: folds\nbob: calls $6\n" +
                "*** FLOP *** [2s 7h Kc]\nbob: checks\ncarol: bets $10\nbob: calls $10\n*** TURN *** [2s 7h Kc] [9d]\nbob: checks\n" +
                "carol: bets $25\nbob: folds\nUncalled bet ($25) returned to carol\ncarol collected $39.50 from pot\n*** SUMMARY ***\n" +
                "Total pot $40.50 | Rake $1\nBoard [2s 7h Kc 9d]\nSeat 1: alice (big blind) folded before Flop\nSeat 2: bob folded on the Turn\n" +
                "Seat 3: carol (button) collected ($39.50)\nSeat 4: dave (small blind) folded before Flop\n\n";
        }

        private static ReadDescription Definition(string name, string action, bool isCyborg = false)
        {
            ReadDescription definition = new ReadDescription { Name = name, Category = "PF", Output = name, IsCyborgNote = isCyborg, IsShowInNotesPopup = true };
            definition.PreflopActionFilters.Add(new PlayerActionFilterCollection { Actions = new List<string> { action }, AllowFurtherActions = true });
            return definition;
        }

        /// <summary>
        /// The model behind the launch check with an "opens" definition, the formatter, no colour
        /// rules and the test database; Hold'em bought.
        /// </summary>
        private CaddyModel Model(bool isEmbedded, params ReadDescription[] extra)
        {
            // Every model starts with the "opens" definition plus any extras. Each is saved to a
            // file named after it and read back by LoadNoteDefinitions, so the file round trip is
            // part of every test.
            string definitions = Path.Combine(folder, "NoteCaddyDefinitions");
            Directory.CreateDirectory(definitions);
            foreach (ReadDescription definition in new[] { Definition("opens", "Raise") }.Concat(extra))
                definition.SaveToFile(Path.Combine(definitions, definition.Name));
            model = ModelBehindGate.Create(definitions, folder, isEmbedded);
            model.LoadNoteDefinitions();
            model.LoadNoteMappings();
            model.ColorManager = new ColorManager();
            model.Databases = new List<AbstractPostgre> { db.Database };
            model.SetHoldemPermission(true);
            return model;
        }

        private NoteDetails Note(string player, string definition)
        {
            // Fetches the player again on each call, so the result reflects notes stored since the
            // last call; it is null while no note of that definition is stored.
            Player read = new PlayerLibrary().GetPlayer(player, Sites.PokerStars, db.Database);
            return read.DbNotes.SingleOrDefault(n => n.Definition != null && n.Definition.Name == definition);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 300 times at 50 ms, about 15 seconds, then asserts once more so a
            // timeout fails the test instead of passing silently.
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        private long LastHoldemCash()
        {
            return db.Database.GetLastHandsProcessed().HoldemCash;
        }

        private long HandId(int number)
        {
            return Convert.ToInt64(db.Scalar("SELECT hand_id FROM hands WHERE gamenumber = " + number));
        }

        public void Dispose()
        {
            // Stopping the note taker before disposing the database keeps its worker from using a
            // closed database.
            if (model != null && model.NoteTaker != null)
                model.NoteTaker.Stop();
            GlobalController.IsHoldemAuthorized = false;
            GlobalController.ApplicationMode = ApplicationMode.standAlone;
            db.Dispose();
        }

        [Fact]
        public void MainNoteTakingStoresNotesAndOnRestartReadsOnlyNewHands()
        {
            db.Import(Hand(3001));
            ReadDescription watches = Definition("watches", "Raise");
            watches.IsBystanderNote = true;
            Model(false, watches);
            int started = 0, processed = 0;
            model.noteProcessStarted += (s, e) => started++;
            model.handProcessed += (s, e) => processed++;

            // A pass is finished once the last processed cash hand equals the imported hand's id;
            // one start event and one processed hand show a single pass.
            model.StartMainNoteTaking(false);
            WaitFor(() => LastHoldemCash() == HandId(3001));
            Assert.Equal(1, started);
            Assert.Equal(1, processed);
            Assert.Equal(1, Note("bob", "opens").Instances);
            Assert.Equal(new List<int> { (int)HandId(3001) }, Note("bob", "opens").GuiltyHands);
            // The bystander definition also gives the hero a note, whose 20.5 is the net win
            // traced in Hand.
            Assert.Equal(20.5m, Note("carol", "watches").NetBigBlinds);

            // After the stop, NoteTaker is null. The restart must read only the newly imported
            // hand, so the opener's count reaches 2 instead of recounting the first hand.
            model.StopAllNoteTaking(false);
            WaitFor(() => model.NoteTaker == null);
            db.Import(Hand(3002));
            model.StartMainNoteTaking(false);
            WaitFor(() => LastHoldemCash() == HandId(3002));
            Assert.Equal(2, Note("bob", "opens").Instances);
        }

        [Fact]
        public void PauseStopsAndLookForNewHandsResumes()
        {
            db.Import(Hand(3011));
            Model(false);
            model.StartMainNoteTaking(false);
            WaitFor(() => LastHoldemCash() == HandId(3011));
            bool stopped = false;
            model.handProcessingStopped += (s, e) => stopped = true;

            // Pausing raises handProcessingStopped and keeps the note taker but not running; the
            // hand imported during the pause must stay unprocessed through the 2.5 s wait.
            model.PauseMainNoteTaking();
            db.Import(Hand(3012));
            Thread.Sleep(2500);
            Assert.True(stopped);
            Assert.False(model.NoteTaker.IsRunning);
            Assert.Equal(HandId(3011), LastHoldemCash());

            // Resuming reaches the hand that was imported while paused.
            model.LookForNewHands();
            WaitFor(() => LastHoldemCash() == HandId(3012));
        }

        [Fact]
        public void ResetNotesStopsNoteTakingAndRaisesItsEvents()
        {
            db.Import(Hand(3021));
            Model(false);
            model.StartMainNoteTaking(false);
            WaitFor(() => Note("bob", "opens") != null);
            int stopped = 0;
            bool reset = false;
            model.handProcessingStopped += (s, e) => stopped++;
            model.notesReset += (s, e) => reset = true;

            // Reset raises handProcessingStopped twice and then notesReset, clears the note taker
            // and stored notes, and sets the single definition's TotalInstances to -1.
            model.ResetNotes(null);
            WaitFor(() => reset);
            Assert.Equal(2, stopped);
            Assert.Null(model.NoteTaker);
            Assert.Null(Note("bob", "opens"));
            Assert.Equal(-1, model.AllNoteDefinitions.Single().TotalInstances);
        }

        [Fact]
        public void TaskNoteTakerOnAFolderOfHandHistoriesWritesNotesToAFreshFirstDatabaseThatResetNotesClears()
        {
            db.Import(Hand(3031));
            Model(false);
            string histories = Path.Combine(folder, "histories");
            Directory.CreateDirectory(histories);
            File.WriteAllText(Path.Combine(histories, "a.txt"), Hand(3032) + Hand(3033));

            // The task note taker reads the two hands in the file rather than the database; its
            // notes are stored, yet the main position stays 0.
            NoteTaker task = model.GetTaskNoteTaker(model.ActiveNoteDefinitions, histories);
            task.Start();
            // A finished streamer does not yet mean the notes are stored, so a second wait checks
            // the stored count.
            WaitFor(() => task.Streamer.State == StreamStates.Finished);
            WaitFor(() => Note("bob", "opens") != null && Note("bob", "opens").Instances == 2);
            Assert.Equal(2, task.TotalProcessed);
            Assert.Equal(0, LastHoldemCash());

            model.ResetNotes(null);
            Assert.Null(Note("bob", "opens"));
        }

        [Fact]
        public void ANoteGivenToAnEnemyMissingFromTheDatabaseLeavesTheHandsOtherNotes()
        {
            db.Import(Hand(3035));
            ReadDescription toEnemy = Definition("3bet against", "Raise2");
            toEnemy.IsGiveNoteToEnemy = true;
            Model(false, toEnemy, Definition("folds", "Fold"));
            string histories = Path.Combine(folder, "histories");
            Directory.CreateDirectory(histories);
            // Renaming the opener in the file gives a player the database lacks; the test passes
            // once another player's fold note from that hand is still stored.
            File.WriteAllText(Path.Combine(histories, "a.txt"), Hand(3036).Replace("bob", "zed"));

            NoteTaker task = model.GetTaskNoteTaker(model.ActiveNoteDefinitions, histories);
            task.Start();
            WaitFor(() => task.Streamer.State == StreamStates.Finished);
            WaitFor(() => Note("dave", "folds") != null);
        }

        [Fact]
        public void SeekProcessorFindsNotesWithoutTouchingDefinitionRuntimes()
        {
            db.Import(Hand(3041) + Hand(3042));
            Model(false);
            List<NoteDetails> found = new List<NoteDetails>();
            NoteProcessor seek = model.GetSeekProcessor(model.ActiveNoteDefinitions);
            // The lock keeps adds from handlers from overlapping each other and the reads below.
            seek.notesFound += (s, e) => { lock (found) found.AddRange(e.Notes); };

            seek.Start();
            WaitFor(() => seek.Streamer.State == StreamStates.Finished);
            // Both imported hands give a note for the opener, yet the definition's runtime stays 0
            // and nothing is stored for that player.
            Assert.Equal(2, found.Count(n => n.PlayerName == "bob"));
            Assert.Equal(0, model.AllNoteDefinitions.Single().TotalRuntime);
            Assert.Null(Note("bob", "opens"));
        }

        [Fact]
        public void ReportsReachHeroTableSessionCyborgAndReportNotesInEmbeddedMode()
        {
            db.Import(Hand(3051));
            // Embedded mode with session notes, hero reads and a non-null CaddyReport; the one
            // hand must reach hero table notes, session notes, cyborg notes, report events and the
            // opener's last table note.
            Model(true, Definition("3bets", "Raise2"), Definition("cyborg 3bets", "Raise2", true));
            model.Settings.IsUseSessionNotes = true;
            model.Settings.IsProcessHeroReads = true;
            model.CaddyReport = new object();
            List<CaddyReportEventArgs> reports = new List<CaddyReportEventArgs>();
            model.caddyReportItemReady += (s, e) => reports.Add(e);

            model.StartMainNoteTaking(false);
            WaitFor(() => LastHoldemCash() == HandId(3051));
            int carol = new PlayerLibrary().GetPlayer("carol", Sites.PokerStars, db.Database).Id;
            // Cyborg notes are waited for separately after the main position has advanced.
            WaitFor(() => model.CyborgNotes.GetPlayerCyborgNotes(carol).Count > 0);
            Assert.Contains(model.HeroTableNotes.GetTableNotes("Check I"), n => n.Definition.Name == "3bets");
            Assert.Contains(model.SessionNotes.GetPlayerSessionNotes(carol, "Check I"), n => n.Definition.Name == "3bets");
            Assert.Contains(reports, r => r.PlayerName == "bob" && r.Note.Definition.Name == "opens");
            Assert.Contains("opens", model.PlayerNotes.GetLastPlayerTableNote("bob", "Check I"));
        }

        [Fact]
        public void BasicModeKeepsScatterPointsOfShownHands()
        {
            // A two-player hand played to showdown with both hands shown; in Basic mode it must
            // leave three scatter points.
            db.Import("PokerStars Hand #3061: Hold'em No Limit ($0.50/$1.00 USD) - 2026/11/02 21:00:00 ET\n" +
                "Table 'Check II' 2-max Seat #1 is the button\nSeat 1: erin ($100 in chips)\nSeat 2: finn ($100 in chips)\n" +
                "erin: posts small blind $0.50\nfinn: posts big blind $1\n*** HOLE CARDS ***\nerin: raises $2 to $3\nfinn: calls $2\n" +
                "*** FLOP *** [2s 7h Kc]\nfinn: bets $4\nerin: calls $4\n*** TURN *** [2s 7h Kc] [9d]\nfinn: checks\nerin: checks\n" +
                "*** RIVER *** [2s 7h Kc 9d] [3c]\nfinn: checks\nerin: checks\n*** SHOW DOWN ***\nfinn: shows [Ks Qd] (a pair of Kings)\n" +
                "erin: shows [7c 7d] (three of a kind, Sevens)\nerin collected $13.50 from pot\n*** SUMMARY ***\nTotal pot $14 | Rake $0.50\n" +
                "Board [2s 7h Kc 9d 3c]\nSeat 1: erin (button) (small blind) showed [7c 7d] and won ($13.50)\nSeat 2: finn (big blind) showed [Ks Qd] and lost\n\n");
            Model(false);
            // Set after Model and before the start, so the run sees Basic mode; Dispose sets
            // standAlone again.
            GlobalController.ApplicationMode = ApplicationMode.Basic;
            model.StartMainNoteTaking(false);
            WaitFor(() => LastHoldemCash() == HandId(3061));
            WaitFor(() => Convert.ToInt64(db.Scalar("SELECT count(*) FROM nc_scatter_points")) == 3);
        }

        [Fact]
        public void WithoutHoldemOrOmahaPermissionProcessingStops()
        {
            db.Import(Hand(3071));
            Model(false);
            // With both permissions off, the task note taker raises noPermissions and then stops
            // by itself.
            model.SetHoldemPermission(false);
            model.SetOmahaPermission(false);
            NoteTaker task = model.GetTaskNoteTaker(model.ActiveNoteDefinitions);
            bool refused = false;
            task.noPermissions += (s, e) => refused = true;

            task.Start();
            WaitFor(() => refused);
            WaitFor(() => !task.IsRunning);
        }

        [Fact]
        public void ConfirmedWizardNoteIsPersisted()
        {
            db.Import(Hand(3081));
            ReadDescription wizard = Definition("wizard", "Raise");
            wizard.IsSNGWizard = true;
            Model(false, wizard);
            int asked = 0;
            model.requestWizard += (s, e) => asked++;
            model.StartMainNoteTaking(false);
            WaitFor(() => LastHoldemCash() == HandId(3081));
            // The wizard definition matches the one hand and asks exactly once.
            Assert.Equal(1, asked);
            Hand hand = HandHistoryParser.Parse(Hand(3081));
            // Using the database id lets the confirmed note's guilty hand point at the stored
            // hand.
            hand.ID = (int)HandId(3081);
            NoteDetails note = new NoteDetails { Definition = wizard, ReadID = wizard.ID.ToString(), Prefix = "PF", Text = "called a 3-bet", Instances = 1, Opportunities = 1, GuiltyHands = new List<int> { hand.ID } };

            model.ConfirmSNGWizardNote(hand, hand.PlayersByName["bob"], note);
            // Flushing pending inserts before the lookup lets the assert see the confirmed note in
            // the database.
            model.NoteTaker.CurrentDatabase.ProcessPendingInserts(false);
            Assert.Contains(new PlayerLibrary().GetPlayer("bob", Sites.PokerStars, db.Database).DbNotes, n => n.Text == "called a 3-bet");
        }
    }
}
