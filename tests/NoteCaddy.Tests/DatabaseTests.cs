/*
 * Imports two hand histories into a throwaway database, then drives the note store through its
 * operations: persisting reads, reading them back through the player library, exporting,
 * archiving, removing, regrouping, resetting, and fetching hand histories and manual notes. xUnit
 * builds a new instance for each test. Its field initialisers and constructor point
 * GlobalController's shared statics (output folder, prefix order, definitions, player library,
 * database list) at that instance's database, so every test relies on that reset. StoreNotes seeds
 * the usual fixture. Model builds a CaddyModel only when a test needs one, and flags it so Dispose
 * can stop its threads. Run drives background workers to completion and hands back their error or
 * result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NoteCaddy.Business;
using RennoRio.Business;
using RennoRio.Business.Database;
using Xunit;

namespace NoteCaddy.Tests
{
    /// <summary>
    /// IDisposable so xUnit calls Dispose after each test, which frees the database and replaces
    /// the player library.
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// Two cash hands at one three-seated table named Alpha. In the first, seat 1 raises, the
        /// big blind calls, and seat 1 bets the flop uncontested. In the second, the big blind
        /// checks down and wins at showdown. Tests look hands up by these game numbers and expect
        /// histories back in this order.
        /// </summary>
        private const string Hands = @"PokerStars Hand #200000000001:  Hold'em No Limit ($0.05/$0.10 USD) - 2024/01/31 20:15:00 ET
Table 'Alpha' 6-max Seat #1 is the button
Seat 1: Alice ($10.00 in chips)
Seat 2: Bob ($10.00 in chips)
Seat 3: Carol ($10.00 in chips)
Bob: posts small blind $0.05
Carol: posts big blind $0.10
*** HOLE CARDS ***
Alice: raises $0.20 to $0.30
Bob: folds
Carol: calls $0.20
*** FLOP *** [2c 7d 9s]
Carol: checks
Alice: bets $0.40
Carol: folds
Uncalled bet ($0.40) returned to Alice
Alice collected $0.62 from pot
Alice: doesn't show hand
*** SUMMARY ***
Total pot $0.65 | Rake $0.03
Board [2c 7d 9s]
Seat 1: Alice (button) collected ($0.62)
Seat 2: Bob (small blind) folded before Flop
Seat 3: Carol (big blind) folded on the Flop



PokerStars Hand #200000000002:  Hold'em No Limit ($0.05/$0.10 USD) - 2024/01/31 20:16:00 ET
Table 'Alpha' 6-max Seat #2 is the button
Seat 1: Alice ($10.32 in chips)
Seat 2: Bob ($9.95 in chips)
Seat 3: Carol ($9.70 in chips)
Carol: posts small blind $0.05
Alice: posts big blind $0.10
*** HOLE CARDS ***
Bob: calls $0.10
Carol: folds
Alice: checks
*** FLOP *** [3h 8h Kd]
Alice: checks
Bob: checks
*** TURN *** [3h 8h Kd] [2s]
Alice: checks
Bob: checks
*** RIVER *** [3h 8h Kd 2s] [5c]
Alice: checks
Bob: checks
*** SHOW DOWN ***
Alice: shows [Kh Qc] (a pair of Kings)
Bob: shows [9c 9d] (a pair of Nines)
Alice collected $0.24 from pot
*** SUMMARY ***
Total pot $0.25 | Rake $0.01
Board [3h 8h Kd 2s 5c]
Seat 1: Alice (big blind) showed [Kh Qc] and won ($0.24) with a pair of Kings
Seat 2: Bob (button) showed [9c 9d] and lost with a pair of Nines
Seat 3: Carol (small blind) folded before Flop
";

        /// <summary>
        /// One database per test instance; Dispose releases it.
        /// </summary>
        private readonly TestDatabase db = new TestDatabase();
        /// <summary>
        /// Each instance gets fresh IDs for the two definitions. Their categories PF and F are the
        /// keys of OrderedPrefixes, which decides the order of groups in note text.
        /// </summary>
        private readonly ReadDescription opens = new ReadDescription { ID = Guid.NewGuid(), Name = "Opens", Category = "PF" };
        private readonly ReadDescription cbets = new ReadDescription { ID = Guid.NewGuid(), Name = "C-bets", Category = "F" };
        /// <summary>
        /// Serves as the output path for logs and, in the exporter test, as the working directory.
        /// </summary>
        private readonly string folder = ModelBehindGate.NewFolder();

        public DatabaseTests()
        {
            // These statics outlive a test instance, so each one the database code reads is set
            // again here.
            GlobalController.OutputPath = folder;
            GlobalController.OrderedPrefixes = new Dictionary<string, int> { { "PF", 1 }, { "F", 2 } };
            GlobalController.NoteDefinitions = new List<ReadDescription> { opens, cbets };
            GlobalController.PlayerLibrary = new PlayerLibrary();
            GlobalController.Databases = new List<AbstractPostgre> { db.Database };
            try
            {
                // If the import does not report both hands, the database is freed before
                // rethrowing, because xUnit never calls Dispose on an instance whose constructor
                // threw.
                Assert.Equal(2, db.Import(Hands));
            }
            catch
            {
                db.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Set by Model; Dispose only signals closing and waits when a model exists.
        /// </summary>
        private bool isModelBuilt;

        public void Dispose()
        {
            if (isModelBuilt)
            {
                // ends the model's cleanup threads
                GlobalController.IsApplicationClosing = true;
                // The pause gives those threads time to see the flag before it is cleared for the
                // next test.
                Thread.Sleep(1500);
                GlobalController.IsApplicationClosing = false;
            }
            // Drops players cached against this database so no later code reuses them.
            GlobalController.PlayerLibrary = new PlayerLibrary();
            db.Dispose();
        }

        /// <summary>
        /// Maps a game number to the database's own hand id, which is what notes store; the cast
        /// expects one matching row holding an int.
        /// </summary>
        private int HandId(long gameNumber)
        {
            return (int)db.Scalar("SELECT hand_id FROM hands WHERE gamenumber = " + gameNumber);
        }

        /// <summary>
        /// Builds a one-opportunity note for a single hand. A positive instance count stores the
        /// hand id as is, and zero stores it negated: Note(opens, 0, 57) gives GuiltyHands {-57}.
        /// The read-back test expects this sign to survive merging.
        /// </summary>
        private NoteDetails Note(ReadDescription definition, int instances, int hand)
        {
            return new NoteDetails
            {
                ReadID = definition.ID.ToString(), Definition = definition, Prefix = definition.Category, Text = definition.Name,
                Instances = instances, Opportunities = 1, ShowPrefix = true, ShowOpportunities = true,
                GameType = GameTypes.Holdem, GameSize = GameSizes.SixMax, TableType = TableTypes.Cash,
                GuiltyHands = new List<int> { instances > 0 ? hand : -hand }
            };
        }

        /// <summary>
        /// Alice: opens in both hands (1 of 2) and c-bets in the first; Bob: opens once.
        /// </summary>
        private void StoreNotes()
        {
            // One Player object carries all three of Alice's reads; the two opens reads are
            // expected to merge on read-back into 1 instance over 2 opportunities.
            Player seen = new Player { Name = "Alice", Site = Sites.PokerStars };
            db.Database.PersistRead(seen, Sites.PokerStars, Note(opens, 1, HandId(200000000001)), false);
            db.Database.PersistRead(seen, Sites.PokerStars, Note(opens, 0, HandId(200000000002)), false);
            db.Database.PersistRead(seen, Sites.PokerStars, Note(cbets, 1, HandId(200000000001)), false);
            db.Database.PersistRead(new Player { Name = "Bob", Site = Sites.PokerStars }, Sites.PokerStars, Note(opens, 1, HandId(200000000002)), false);
            // The first test expects the library to find no player by this name afterwards.
            db.Database.PersistRead(new Player { Name = "Nobody", Site = Sites.PokerStars }, Sites.PokerStars, Note(opens, 1, 1), false);
            // Flushes the queued inserts so later queries see the rows.
            db.Database.ProcessPendingInserts(false);
            // A fresh library forgets players cached while persisting, so tests read what the
            // database returns.
            GlobalController.PlayerLibrary = new PlayerLibrary();
        }

        /// <summary>
        /// Starts a worker and blocks until RunWorkerCompleted fires, returning e.Error when set
        /// and e.Result otherwise. The handler is attached before RunWorkerAsync so completion
        /// cannot be missed, and the test fails if nothing arrives within 30 seconds.
        /// </summary>
        private static object Run(BackgroundWorker worker)
        {
            object result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            worker.RunWorkerCompleted += (s, e) => { result = e.Error ?? e.Result; done.Set(); };
            worker.RunWorkerAsync();
            Assert.True(done.WaitOne(30000));
            return result;
        }

        private CaddyModel Model()
        {
            // Builds a model on the test folder, adds both fixture definitions and this database,
            // and sets isModelBuilt so Dispose stops the model's threads.
            CaddyModel model = ModelBehindGate.Create(Path.Combine(folder, "NoteCaddyDefinitions"), folder, true);
            model.AllNoteDefinitions.Add(opens);
            model.AllNoteDefinitions.Add(cbets);
            model.Databases = new List<AbstractPostgre> { db.Database };
            isModelBuilt = true;
            return model;
        }

        [Fact]
        public void NotesPersistedAreReadBackCombinedThroughThePlayerLibrary()
        {
            StoreNotes();

            Player alice = GlobalController.PlayerLibrary.GetPlayer("Alice", Sites.PokerStars, db.Database);
            // A lookup by id must return the very object the lookup by name cached.
            Assert.Same(alice, GlobalController.PlayerLibrary.GetPlayer(alice.Id, db.Database));
            Assert.Null(GlobalController.PlayerLibrary.GetPlayer("Nobody", Sites.PokerStars, db.Database));
            NoteDetails open = alice.DbNotes.Single(n => n.ReadID == opens.ID.ToString());
            // The two opens reads merge: 1 + 0 instances over 1 + 1 opportunities.
            Assert.Equal(new[] { 1, 2 }, new[] { open.Instances, open.Opportunities });
            Assert.Same(opens, open.Definition);
            // The negated id of the missed opportunity sorts before the positive id of the
            // instance.
            Assert.Equal(new[] { -HandId(200000000002), HandId(200000000001) }, open.GuiltyHands.OrderBy(h => h));
            Assert.Equal(2, alice.DbNotes.Count);
            // Nobody does not appear, only the two players with stored notes.
            Assert.Equal(new[] { "Alice", "Bob" }, db.Database.GetPlayersWithNotesBySite(Sites.PokerStars).Select(p => p.Name).OrderBy(n => n));
            // Filtering by another site yields no players.
            Assert.Empty(db.Database.GetPlayersWithNotesBySite(Sites.Party));
        }

        [Fact]
        public void PlayersMarkedAreWrittenOncePerProcessAndOthersAreLeftAlone()
        {
            StoreNotes();
            Player alice = GlobalController.PlayerLibrary.GetPlayer("Alice", Sites.PokerStars, db.Database);
            Player bob = GlobalController.PlayerLibrary.GetPlayer("Bob", Sites.PokerStars, db.Database);
            // Both players lose their notes in memory, but only Alice is marked modified. The
            // forced flush should write her empty set, and it should leave Bob's stored notes
            // untouched because his player is not marked.
            alice.DbNotes.Clear();
            bob.DbNotes.Clear();
            alice.LastNotesModified = DateTime.Now;
            db.Database.ProcessPendingInserts(true);

            // Clears cached players before the query so the answer comes from stored rows.
            GlobalController.PlayerLibrary.Clear();
            Assert.Equal(new[] { "Bob" }, db.Database.GetPlayersWithNotes().Select(p => p.Name));
        }

        [Fact]
        public void LastProcessedHandsAreKeptUntilNotesAreReset()
        {
            // A fresh database starts with every mark at zero.
            Assert.Equal(0, db.Database.GetLastHandsProcessed().OmahaTournament);
            db.Database.SetLastProcessedHands(10, 20, 30, 40);
            // The second call overwrites the first rather than adding to it.
            db.Database.SetLastProcessedHands(11, 21, 31, 41);
            AbstractPostgre.MaxHands hands = db.Database.GetLastHandsProcessed();
            Assert.Equal(new long[] { 11, 21, 31, 41 }, new[] { hands.HoldemCash, hands.HoldemTournament, hands.OmahaCash, hands.OmahaTournament });
            // The arguments map to Holdem cash, Holdem tournament, Omaha cash and Omaha
            // tournament. The cash maximum is therefore max(11, 31) = 31.
            Assert.Equal(31, db.Database.MaximumCashHandProcessed);

            // Checking the database must keep the stored marks.
            db.Database.CheckDatabase();
            Assert.Equal(31, db.Database.MaximumCashHandProcessed);
        }

        [Fact]
        public void ExporterListsEachPlayersNotesWithGameTypeAndSizeAndTheHostsManualNotesWhenAsked()
        {
            StoreNotes();
            db.Database.SetPlayerManualNotes(GlobalController.PlayerLibrary.GetPlayer("Bob", Sites.PokerStars, db.Database).Id, new List<string> { "calls too much" });
            // The exporter's output is read from folder, so the working directory is switched to
            // it for the run. The finally restores it even if Run fails, so the change cannot leak
            // into other tests.
            Func<bool, string[]> export = includeManual =>
            {
                string cwd = Environment.CurrentDirectory;
                Environment.CurrentDirectory = folder;
                try
                {
                    Run(new NoteExporter(new List<AbstractPostgre> { db.Database }, includeManual));
                }
                finally
                {
                    Environment.CurrentDirectory = cwd;
                }
                return File.ReadAllLines(Path.Combine(folder, "NOTES_EXPORT.txt"));
            };

            string[] lines = export(false);
            // Expected suffix, built from the same size description helper rather than a literal.
            string size = "[Holdem " + Hand.MediumSizeDescription("SixMax") + "]";
            Assert.Contains(lines, l => l.StartsWith("Alice:") && l.Contains("PF: Opens (1/2)") && l.EndsWith(size));
            Assert.Contains(lines, l => l.StartsWith("Alice:") && l.Contains("F: C-bets (1/1)") && l.EndsWith(size));
            Assert.Contains(lines, l => l.StartsWith("Bob:") && l.Contains("PF: Opens (1/1)"));
            // Without the flag, manual notes stay out of the export.
            Assert.DoesNotContain(lines, l => l.Contains("calls too much"));

            lines = export(true);
            Assert.Contains(lines, l => l.StartsWith("Bob:") && l.Contains("calls too much"));
            Assert.Contains(lines, l => l.StartsWith("Bob:") && l.Contains("PF: Opens (1/1)"));
        }

        [Fact]
        public void ArchiverSavesEveryPlayersNotesThatLoadReadsBack()
        {
            StoreNotes();
            int bob = GlobalController.PlayerLibrary.GetPlayer("Bob", Sites.PokerStars, db.Database).Id;
            db.Database.SetPlayerManualNotes(bob, new List<string> { "calls too much" });
            // The archive is expected beside the running executable, in safepoints, named by
            // today's year, month and day as yyyyMMdd.xml.
            string file = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "safepoints",
                "" + DateTime.Now.Year + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + ".xml");
            try
            {
                Run(new NoteArchiver(new List<AbstractPostgre> { db.Database }));
                ExportedDatabase saved = ExportedData.Load(file).Databases.Single();

                Assert.Equal(db.Name, saved.Name);
                int alice = GlobalController.PlayerLibrary.GetPlayer("Alice", Sites.PokerStars, db.Database).Id;
                // Alice's groups appear in prefix order, PF then F, separated by a newline.
                // Carriage returns are stripped so the check does not depend on the line ending.
                Assert.Equal("PF: Opens (1/2)\nF: C-bets (1/1)", saved.ExportedNotes.Single(n => n.PlayerID == alice).Text.Replace("\r", ""));
                // Bob's manual note is its own entry, told apart from his generated one by having
                // no parenthesised counts.
                Assert.Equal("calls too much", saved.ExportedNotes.Single(n => n.PlayerID == bob && !n.Text.Contains("(")).Text);
                // Three entries: Alice's note, plus Bob's generated note and his manual note.
                Assert.Equal(3, saved.ExportedNotes.Count);
            }
            finally
            {
                // Removes the archive, and the folder too if it is now empty, so nothing is left
                // beside the executable.
                File.Delete(file);
                if (!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(file)).Any())
                    Directory.Delete(Path.GetDirectoryName(file));
            }
        }

        [Fact]
        public void RemoverDeletesTheDefinitionsNotesInEveryGameSizeAndLowersItsTotals()
        {
            StoreNotes();
            // A second opens note in full-ring size, so the remover has to delete across game
            // sizes.
            NoteDetails fullRing = Note(opens, 1, HandId(200000000001));
            fullRing.GameSize = GameSizes.FullRing;
            db.Database.PersistRead(new Player { Name = "Alice", Site = Sites.PokerStars }, Sites.PokerStars, fullRing, false);
            db.Database.ProcessPendingInserts(false);
            GlobalController.PlayerLibrary = new PlayerLibrary();
            // Preset totals that the remover should lower by the counts it deletes.
            opens.TotalInstances = 5;
            opens.TotalOpportunities = 9;
            opens.State = ReadDescriptionStates.Unchecked;

            Run(new NoteRemover(null, new List<AbstractPostgre> { db.Database }, opens, false, false, false));

            // Alice's notes (1/2 six-max and 1/1 full ring) plus Bob's (1/1) remove 3 instances
            // and 4 opportunities: 5 - 3 = 2 and 9 - 4 = 5.
            Assert.Equal(new long[] { 2, 5 }, new[] { opens.TotalInstances, opens.TotalOpportunities });
            Assert.Equal(ReadDescriptionStates.Original, opens.State);
            List<Player> players = db.Database.GetPlayersWithNotes();
            // Bob had only an opens note, so he drops out entirely.
            Assert.Equal(new[] { "Alice" }, players.Select(p => p.Name));
            Assert.Equal(new[] { cbets.ID.ToString() }, players[0].DbNotes.Select(n => n.ReadID));
            Assert.Equal(new[] { "F: C-bets (1/1)" }, db.Database.GetNoteSummary().Rows.Cast<DataRow>().Select(r => r["note"]));
        }

        [Fact]
        public void RemoverEndsWithTheErrorWhenADatabaseCannotBeRead()
        {
            // A database freed before use, so reading it fails and Run hands back the worker's
            // error.
            TestDatabase gone = new TestDatabase();
            gone.Dispose();

            Assert.IsAssignableFrom<Exception>(Run(new NoteRemover(null, new List<AbstractPostgre> { gone.Database }, opens, false, false, false)));
        }

        [Fact]
        public void GroupApplierRewritesNoteTextsInTheNewGroupOrder()
        {
            StoreNotes();
            // Reverses the ranks so F now comes before PF.
            GlobalController.OrderedPrefixes = new Dictionary<string, int> { { "F", 1 }, { "PF", 2 } };
            db.Database.IsSeparateGroupsWithSpace = true;

            Run(new GroupApplier(new List<AbstractPostgre> { db.Database }, false, false, false, true));

            DataRow alice = db.Database.GetNoteSummary().Rows.Cast<DataRow>().Single(r => (string)r["playername"] == "Alice");
            // The C-bets group comes first, then a blank line from the space setting, then Opens.
            Assert.Equal("F: C-bets (1/1)\n\nPF: Opens (1/2)", alice["note"]);
        }

        [Fact]
        public void ResetNotesEmptiesTheDatabaseAfterTotalsWereTakenFromIt()
        {
            StoreNotes();
            db.Database.SetLastProcessedHands(1, 2, 3, 4);
            Player bob = GlobalController.PlayerLibrary.GetPlayer("Bob", Sites.PokerStars, db.Database);
            // One scatter point is saved for Bob, so the reset has something to clear in
            // nc_scatter_points.
            bob.ScatterPoints.Add(new ScatterPoint { HandID = HandId(200000000002), PotRatio = 0.5m, Street = ActionStreets.Flop, Strength = 40 });
            bob.LastScatterModified = DateTime.Now;
            db.Database.ProcessPendingInserts(false);
            Assert.Equal(1L, db.Scalar("SELECT count(*) FROM nc_scatter_points"));

            CaddyModel model = Model();
            // Building the model takes opens totals from the database: instances 1 (Alice) + 1
            // (Bob) = 2, opportunities 2 + 1 = 3.
            Assert.Equal(new long[] { 2, 3 }, new[] { opens.TotalInstances, opens.TotalOpportunities });

            model.ResetNotes(false);

            Assert.Empty(db.Database.GetPlayersWithNotes());
            Assert.Equal(0, db.Database.GetNoteSummary().Rows.Count);
            Assert.Equal(0L, db.Scalar("SELECT count(*) FROM nc_scatter_points"));
            Assert.Equal(0, db.Database.MaximumCashHandProcessed);
            // After the reset the total goes back to -1, the value a fresh copy of a definition
            // also gets.
            Assert.Equal(-1, opens.TotalInstances);
        }

        [Fact]
        public void HandHistoriesOfANoteComeFromTheHostsHands()
        {
            StoreNotes();
            CaddyModel model = Model();
            NoteDetails open = GlobalController.PlayerLibrary.GetPlayer("Alice", Sites.PokerStars, db.Database).DbNotes.Single(n => n.ReadID == opens.ID.ToString());

            // This lookup takes the database name in upper case and the signed guilty hands. Both
            // the instance and the negated missed opportunity yield a history, expected in
            // game-number order.
            List<string> byPlayerNotes = model.PlayerNotes.GetHandHistories(db.Name.ToUpper(), open.GuiltyHands);
            int alice = GlobalController.PlayerLibrary.GetPlayer("Alice", Sites.PokerStars, db.Database).Id;
            // This lookup goes by player, definition and table name instead; only the first hand
            // holds Alice's c-bet.
            List<string> byHero = model.HeroTableNotes.GetPlayerNoteHistoryHands(db.Name, alice, cbets.ID, "Alpha");

            Assert.Equal(2, byPlayerNotes.Count);
            Assert.StartsWith("PokerStars Hand #200000000001:", byPlayerNotes[0]);
            Assert.StartsWith("PokerStars Hand #200000000002:", byPlayerNotes[1]);
            Assert.Equal(new[] { byPlayerNotes[0] }, byHero);
        }

        [Fact]
        public void ManualNotesOfTheHostAreWrittenAndReadBack()
        {
            // No StoreNotes here; the player exists from the imported hands alone.
            int bob = GlobalController.PlayerLibrary.GetPlayer("Bob", Sites.PokerStars, db.Database).Id;
            Assert.Empty(db.Database.GetPlayerManualNotes(bob));
            db.Database.SetPlayerManualNotes(bob, new List<string> { "calls too much", "tilts" });
            // The second call replaces the whole list, so "tilts" is gone.
            db.Database.SetPlayerManualNotes(bob, new List<string> { "calls too much" });
            Assert.Equal(new[] { "calls too much" }, db.Database.GetPlayerManualNotes(bob));
        }

        [Fact]
        public void DatabasesAreFoundByTheHostsTablesAndAnUnreachableServerGivesNone()
        {
            // Scans the test server; this test's database must be found as the Hm2Postgre kind.
            List<AbstractPostgre> found = AbstractPostgre.GetDatabases(TestDatabase.Host, TestDatabase.Port, TestDatabase.User, TestDatabase.Password, "", false);
            Assert.Contains(found, d => d.Name == db.Name && d is Hm2Postgre);
            // The server's system database is not offered.
            Assert.DoesNotContain(found, d => d.Name == "postgres");

            // Port 1 on the loopback address is unreachable; the call returns an empty list and
            // logs an error naming the host.
            Assert.Empty(AbstractPostgre.GetDatabases("127.0.0.1", 1, "postgres", "postgres", db.Name, false));
            // Writes buffered log lines so the file can be read.
            Logger.FlushLogs(null);
            Assert.Contains("127.0.0.1", File.ReadAllText(Path.Combine(folder, "NoteCaddy error_log.txt")));
        }
    }
}
