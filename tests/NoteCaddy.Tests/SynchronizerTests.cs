/*
 * Runs NoteSynchronizer, a BackgroundWorker, for each site against a throwaway PostgreSQL database
 * holding one imported hand with players Ann, Ben and Cid, then reads the note file back with that
 * site's own reader. Each test first stores reads with StoreNotes, then writes a client note file
 * with WriteNoteFile, then calls Synchronize with three direction flags: caddy notes to the file,
 * file notes to the host's manual notes, and manual notes to the file. The constructor sets static
 * GlobalController and GameCoordinator flags and the prefix order; Dispose resets the flags and
 * the player library and drops the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NoteCaddy.Business;
using NoteCaddy.Business.Synchronization;
using RennoRio.Business;
using RennoRio.Business.Database;
using Xunit;

namespace NoteCaddy.Tests
{
    /// <summary>
    /// The BackgroundWorker NoteSynchronizer merging a database's notes into each site's note file.
    /// </summary>
    public class SynchronizerTests : IDisposable
    {
        private const string Hand = @"PokerStars Hand #300000000001:  Hold'em No Limit ($0.05/$0.10 USD) - 2024/02/01 20:15:00 ET
Table 'Beta' 6-max Seat #1 is the button
Seat 1: Ann ($10.00 in chips)
Seat 2: Ben ($10.00 in chips)
Seat 3: Cid ($10.00 in chips)
Ben: posts small blind $0.05
Cid: posts big blind $0.10
*** HOLE CARDS ***
Ann: raises $0.20 to $0.30
Ben: folds
Cid: folds
Uncalled bet ($0.20) returned to Ann
Ann collected $0.25 from pot
*** SUMMARY ***
Total pot $0.25 | Rake $0
Seat 1: Ann (button) collected ($0.25)
Seat 2: Ben (small blind) folded before Flop
Seat 3: Cid (big blind) folded before Flop
";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own database and output
        /// folder.
        /// </summary>
        private readonly TestDatabase db = new TestDatabase();
        private readonly string folder = ModelBehindGate.NewFolder();

        public SynchronizerTests()
        {
            GlobalController.OutputPath = folder;
            // This order, M before PF before F, decides the order of database notes in a file,
            // which is why PF lines come before F lines in the expected text.
            GlobalController.OrderedPrefixes = new Dictionary<string, int> { { "M", 0 }, { "PF", 1 }, { "F", 2 } };
            GlobalController.IsHoldemAuthorized = true; // as CaddyModel.SetHoldemPermission(true) does
            GameCoordinator.IsAuthenticationComplete = true;
            // xUnit does not call Dispose when the constructor throws, so a failed import drops
            // the database here before rethrowing.
            try
            {
                Assert.Equal(1, db.Import(Hand));
            }
            catch
            {
                db.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            GlobalController.IsHoldemAuthorized = false;
            GameCoordinator.IsAuthenticationComplete = false;
            // A new PlayerLibrary so no players from this test remain in the shared library for
            // the next one.
            GlobalController.PlayerLibrary = new PlayerLibrary();
            db.Dispose();
        }

        /// <summary>
        /// Moves the imported players to the site; stores Ann's notes (c-bets 1/2, opens 3/4, and
        /// limps, too rare to be shown) and Cid's (opens 1/1); Ben has none.
        /// </summary>
        private void StoreNotes(Sites site)
        {
            // Moves every imported player to the site under test, using the host's id for that
            // site.
            db.Scalar("UPDATE players SET site_id = " + AbstractPostgre.GetHemSite(site));
            Store(site, "Ann", "F", "c-bets", 1, 2, 0);
            Store(site, "Ann", "PF", "opens", 3, 4, 0);
            // One limp against a minimum of three occurrences, so this read stays out of every
            // expected note.
            Store(site, "Ann", "PF", "limps", 1, 1, 3);
            Store(site, "Cid", "PF", "opens", 1, 1, 0);
            // Writes the queued reads to the database, then starts a fresh PlayerLibrary so the
            // run begins without the players cached while storing.
            db.Database.ProcessPendingInserts(false);
            GlobalController.PlayerLibrary = new PlayerLibrary();
        }

        private void Store(Sites site, string player, string prefix, string text, int instances, int opportunities, int minimumOccurrences)
        {
            // ShowPrefix and ShowOpportunities give the "PF: opens (3/4)" form that the tests
            // expect.
            db.Database.PersistRead(new Player { Name = player, Site = site }, site, new NoteDetails
            {
                ReadID = prefix + text, Prefix = prefix, Text = text, Instances = instances, Opportunities = opportunities,
                MinimumOccurrences = minimumOccurrences, ShowPrefix = true, ShowOpportunities = true
            }, false);
        }

        [Theory]
        [InlineData(Sites.PokerStars, true)]
        [InlineData(Sites.FullTilt, false)]
        [InlineData(Sites.Party, true)]
        [InlineData(Sites.OnGame, false)]
        public void FileGetsTheDatabaseNotesOrderedByPrefixAndKeepsTheClientNotes(Sites site, bool isShowPercentage)
        {
            StoreNotes(site);
            // Ann's free line is kept first, her stale F line is replaced and the database reads
            // follow in prefix order; Ben has no reads, so "fish" stays, and Zed is in no
            // database, so his note is kept as well.
            string file = WriteNoteFile(site, "Ann", "my read\nF: stale", "Ben", "fish", "Zed", "in no database");

            // Only the caddy-to-client direction is on.
            Assert.Equal(true, Synchronize(site, file, isShowPercentage, true, false, false));

            // Percentages are instances over opportunities, so 3/4 = 75%, 1/2 = 50% and 1/1 =
            // 100%, and they appear only when isShowPercentage is true.
            string percent50 = isShowPercentage ? " 50%" : "", percent75 = isShowPercentage ? " 75%" : "", percent100 = isShowPercentage ? " 100%" : "";
            Dictionary<string, string> notes = ReadNoteFile(site, file);
            Assert.Equal("my read\nPF: opens (3/4)" + percent75 + "\nF: c-bets (1/2)" + percent50, notes["Ann"]);
            Assert.Equal("fish", notes["Ben"]);
            Assert.Equal("PF: opens (1/1)" + percent100, notes["Cid"]);
            Assert.Equal("in no database", notes["Zed"]);
        }

        [Fact]
        public void ManualNotesGoFromTheFileToTheHostAndBack()
        {
            StoreNotes(Sites.PokerStars);
            int ann = (int)db.Scalar("SELECT player_id FROM players WHERE playername = 'Ann'");
            db.Database.SetPlayerManualNotes(ann, new List<string> { "host read" });
            string file = WriteNoteFile(Sites.PokerStars, "Ann", "file read");

            // Client-to-manual and manual-to-client only: the file read is appended after the
            // host's manual note, the host read is added below the file's own line, and no
            // database reads reach the file.
            Assert.Equal(true, Synchronize(Sites.PokerStars, file, false, false, true, true));

            Assert.Equal(new[] { "host read", "file read" }, db.Database.GetPlayerManualNotes(ann));
            Assert.Equal("file read\nhost read", ReadNoteFile(Sites.PokerStars, file)["Ann"]);
        }

        [Fact]
        public void PlayerInTwoDatabasesGetsTheFileNotesInEachHostAndKeepsTheNotePrefixes()
        {
            StoreNotes(Sites.PokerStars);
            using (TestDatabase second = SecondDatabase())
            {
                int ann = (int)second.Scalar("SELECT player_id FROM players WHERE playername = 'Ann'");
                second.Database.SetPlayerManualNotes(ann, new List<string> { "host read" });
                string file = WriteNoteFile(Sites.PokerStars, "Ann", "file read");

                // Both databases with all three directions on: Ann's file read goes into the
                // second database's manual notes, while the file gets the host read and then the
                // reads stored in the first database, with prefixes and without percentages.
                Assert.Equal(true, Synchronize(Sites.PokerStars, file, false, true, true, true, false, db.Database, second.Database));

                Assert.Equal(new[] { "host read", "file read" }, second.Database.GetPlayerManualNotes(ann));
                Assert.Equal("file read\nhost read\nPF: opens (3/4)\nF: c-bets (1/2)", ReadNoteFile(Sites.PokerStars, file)["Ann"]);
            }
        }

        /// <summary>
        /// A database of another tracker (neither Hm2Postgre nor IsHem), whose manual notes are notes of its own.
        /// </summary>
        private class Pt3Database : AbstractPostgre { }

        [Theory]
        [InlineData(true, 0L)]
        [InlineData(false, 1L)]
        public void ClientNotesGoToEveryPt3DatabaseOrOnlyToTheFirstWhenConsolidated(bool isConsolidatePt3Notes, long inSecond)
        {
            StoreNotes(Sites.PokerStars);
            using (TestDatabase second = SecondDatabase())
            {
                string file = WriteNoteFile(Sites.PokerStars, "Ann", "file read");

                // Wrapping each test database's connection string in a Pt3Database makes the
                // synchronizer treat it as the other tracker's database; only client-to-manual is
                // on.
                Assert.Equal(true, Synchronize(Sites.PokerStars, file, false, false, true, false, isConsolidatePt3Notes,
                    new Pt3Database { ConnectionString = db.Database.ConnectionString }, new Pt3Database { ConnectionString = second.Database.ConnectionString }));

                // The client note is stored as an M-prefixed row of nc_notes.
                const string count = "SELECT count(*) FROM nc_notes WHERE prefix = 'M' AND text = 'file read'";
                Assert.Equal(1L, db.Scalar(count));
                Assert.Equal(inSecond, second.Scalar(count));
            }
        }

        [Fact]
        public void FileStaysAsItWasWithoutHoldemPermissionOrWhenCancelled()
        {
            StoreNotes(Sites.PokerStars);
            string file = WriteNoteFile(Sites.PokerStars, "Ben", "fish");
            string before = File.ReadAllText(file);

            // Without Holdem permission the run still completes with true, yet writes nothing to
            // the file.
            GlobalController.IsHoldemAuthorized = false;
            Assert.Equal(true, Synchronize(Sites.PokerStars, file, false, true, false, false));
            Assert.Equal(before, File.ReadAllText(file));

            // what NoteSynchronizer.Cancel sets on the running site synchronizer
            StarsSynchronizer cancelled = new StarsSynchronizer(new List<AbstractPostgre> { db.Database }, file, false, new List<string>(), false, false, false, false, true, false, false);
            // Cancelled before the run starts, so SynchronizeNotes must leave the file unchanged.
            cancelled.IsCancelled = true;
            cancelled.SynchronizeNotes();
            Assert.Equal(before, File.ReadAllText(file));
        }

        /// <summary>
        /// Stars and OnGame read a missing file as empty and then write it; Tilt and Party end the
        /// run with the error, as each site does on a file it cannot read.
        /// </summary>
        [Theory]
        [InlineData(Sites.PokerStars, null, null, true)]
        [InlineData(Sites.OnGame, null, null, true)]
        [InlineData(Sites.PokerStars, "<notes version=\"1\">\r\n\t<note player=\"Ben\" label=\"0\" update=\"1\">fish", typeof(IndexOutOfRangeException), true)]
        [InlineData(Sites.OnGame, "Player.notes.Ben\r\n", typeof(ArgumentOutOfRangeException), true)]
        [InlineData(Sites.FullTilt, null, typeof(FileNotFoundException), false)]
        [InlineData(Sites.Party, null, typeof(FileNotFoundException), false)]
        [InlineData(Sites.FullTilt, "not a note file", typeof(InvalidOperationException), true)]
        public void MissingOrUnreadableNoteFile(Sites site, string text, Type error, bool isFileThere)
        {
            StoreNotes(site);
            // The same path WriteNoteFile uses; a file is written only when the row gives text,
            // and that text is either cut short or not in the site's format.
            string file = Path.Combine(folder, "notes." + site);
            if (text != null)
                File.WriteAllText(file, text);

            // The result is either true on success or the exception the worker ended with.
            object result = Synchronize(site, file, false, true, false, false);

            if (error == null)
                Assert.Equal(true, result);
            else
                Assert.IsType(error, result);
            // Stars and OnGame create the missing file, Tilt and Party leave none, and a file that
            // could not be read stays where it was.
            Assert.Equal(isFileThere, File.Exists(file));
            // Cid's read shows that database notes reached the new file; there is no percentage
            // because isShowPercentage is false.
            if (error == null)
                Assert.Equal("PF: opens (1/1)", ReadNoteFile(site, file)["Cid"]);
        }

        [Fact]
        public void StarsFileKeepsLabelsWithoutTextAndYellowPlayersWithoutNotes()
        {
            StoreNotes(Sites.PokerStars);
            string file = WriteNoteFile(Sites.PokerStars, "Ben", "");
            // Puts a Yellow label with id 0 and no text into the empty labels block, the label
            // that Ben's empty note uses.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\t<labels>", "\t<labels>\r\n\t\t<label id=\"0\" color=\"Yellow\"></label>"));

            // Client-to-manual only, so no database reads are written; the label and Ben's entry
            // must survive although both are empty.
            Assert.Equal(true, Synchronize(Sites.PokerStars, file, false, false, true, false));

            PokerStarsNotes notes = PokerStarsNotes.LoadFile(file);
            Assert.Equal("", notes.labels.Single().Text);
            Assert.Equal("Ben", notes.notes.Single().player); // Ann and Cid have neither label nor text here
        }

        /// <summary>
        /// Another host database with the same hand, its players on PokerStars, without notes.
        /// </summary>
        private TestDatabase SecondDatabase()
        {
            TestDatabase second = new TestDatabase();
            second.Import(Hand);
            // The same players as the test's database, moved to PokerStars so that both databases
            // know Ann there.
            second.Scalar("UPDATE players SET site_id = " + AbstractPostgre.GetHemSite(Sites.PokerStars));
            return second;
        }

        // ---- note files in each site's format ----

        private string WriteNoteFile(Sites site, params string[] playerAndNote)
        {
            string text = "";
            // Arguments come in player, note pairs; each site encodes a note's line breaks its own
            // way: CRLF inside a Stars element, &#xD;&#xA; references in a Tilt attribute, CRLF in
            // Party's "player~note>" records and an escaped \n in OnGame's property lines.
            for (int i = 0; i < playerAndNote.Length; i += 2)
            {
                string player = playerAndNote[i], note = playerAndNote[i + 1];
                switch (site)
                {
                    case Sites.PokerStars:
                        text += "\t<note player=\"" + player + "\" label=\"0\" update=\"1\">" + note.Replace("\n", "\r\n") + "</note>\r\n";
                        break;
                    case Sites.FullTilt:
                        text += "  <NOTE PlayerId=\"" + player + "\" ColourIx=\"7\" Text=\"" + note.Replace("\n", "&#xD;&#xA;") + "\" />\r\n";
                        break;
                    case Sites.Party:
                        text += player + "~" + note.Replace("\n", "\r\n") + ">";
                        break;
                    case Sites.OnGame:
                        // OnGame also gets class and timestamp lines, so ("Ben", "fish") gives
                        // Player.notes.Ben=fish, Player.class.Ben=0 and Player.timestamp.Ben=1.
                        text += "Player.notes." + player + "=" + note.Replace("\n", "\\n") + "\r\nPlayer.class." + player + "=0\r\nPlayer.timestamp." + player + "=1\r\n";
                        break;
                }
            }
            // Stars and Tilt entries are wrapped in their XML root after the loop; Party and
            // OnGame files hold the bare entries.
            if (site == Sites.PokerStars)
                text = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<notes version=\"1\">\r\n\t<labels>\r\n\t</labels>\r\n" + text + "</notes>";
            if (site == Sites.FullTilt)
                text = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<PLAYERDATA version=\"1\">\r\n <NOTES>\r\n" + text + " </NOTES>\r\n</PLAYERDATA>";
            // Every call writes the same notes.<site> file in the test folder, replacing what was
            // there.
            string file = Path.Combine(folder, "notes." + site);
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// Player name to note text (lines joined by "\n") as the site's own reader reads the file.
        /// </summary>
        private static Dictionary<string, string> ReadNoteFile(Sites site, string file)
        {
            IEnumerable<KeyValuePair<string, string>> notes = null;
            switch (site)
            {
                case Sites.PokerStars:
                    notes = PokerStarsNotes.LoadFile(file).notes.Select(n => new KeyValuePair<string, string>(n.player, n.Note));
                    break;
                case Sites.FullTilt:
                    notes = FullTiltNotes.LoadFile(file).NOTES.Select(n => new KeyValuePair<string, string>(n.PlayerId, n.Text));
                    break;
                case Sites.Party:
                    notes = PartyNotes.LoadFile(file).Notes.Select(n => new KeyValuePair<string, string>(n.Player, n.Note));
                    break;
                case Sites.OnGame:
                    notes = OnGameNotes.LoadFile(file).Players.Select(n => new KeyValuePair<string, string>(n.Name, n.Notes));
                    break;
            }
            // CRLF becomes \n and the text is trimmed, so expected notes need no site line
            // endings; a player listed twice would make ToDictionary throw.
            return notes.ToDictionary(n => n.Key, n => n.Value.Replace("\r\n", "\n").Trim());
        }

        /// <summary>
        /// Runs the BackgroundWorker on the databases given (else the test's one) to its end and gives
        /// its result; useGroupings is the opposite of isShowPercentage, so that a synchronizer taking
        /// the two swapped shows it.
        /// </summary>
        private object Synchronize(Sites site, string file, bool isShowPercentage, bool isCaddyToClient, bool isClientToManual, bool isManualToClient,
            bool isConsolidatePt3Notes = false, params AbstractPostgre[] databases)
        {
            // When no databases are passed, the worker gets the test's own database.
            NoteCaddy.Business.NoteSynchronizer worker = new NoteCaddy.Business.NoteSynchronizer(site, databases.Length > 0 ? databases.ToList() : new List<AbstractPostgre> { db.Database }, file, isConsolidatePt3Notes,
                isShowPercentage, !isShowPercentage, false, false, isCaddyToClient, isClientToManual, isManualToClient);
            object result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // e.Error comes first, so an exception the worker threw is handed back as the result
            // for the tests to check its type.
            worker.RunWorkerCompleted += (s, e) => { result = e.Error ?? e.Result; done.Set(); };
            worker.RunWorkerAsync();
            // Waits at most 30 s; a worker that has not finished by then fails the test.
            Assert.True(done.WaitOne(30000));
            return result;
        }
    }
}
