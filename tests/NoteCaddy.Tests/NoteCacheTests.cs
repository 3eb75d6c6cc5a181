/*
 * Tests the expression evaluator used by composite notes, and the note cache that answers note
 * requests for a player. A class fixture imports one heads-up hand into a test database, where it
 * stores Villain's notes that differ in category, priority, game filters and stack range, and it
 * points the global definitions and player library at them. Each NoteCacheTests test builds a
 * fresh CaddyModel in its own folder, aimed at that database, and asks for notes through
 * PlayerNotes, SessionNotes or HeroTableNotes. Model caches stop as each test ends, and the
 * fixture's disposal lets background threads end before the database goes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NoteCaddy.Business;
using RennoRio.Business;
using RennoRio.Business.Database;
using Xunit;

namespace NoteCaddy.Tests
{
    public class ExpressionParserTests
    {
        /// <summary>
        /// Results are numbers, with truth as 1 or 0: (12 + 3) / 2 = 7.5 ≥ 7 and 40 &lt; 50 give 1,
        /// and 2 + 12 − 2.5 = 11.5 shows precedence. In the fifth row 3 &lt; 4 gives 1, 1 == 1
        /// gives 1 and !(3 != 3) gives 1.
        /// </summary>
        [Theory]
        [InlineData("(12 + 3) / 2 >= 7 && 40 < 50", 1)]
        [InlineData("2 + 3 * 4 - 10 / 4", 11.5)]
        [InlineData("-(2 - 5) * 2", 6)]
        [InlineData("33.5 > 40 || 1 == 2", 0)]
        [InlineData("1 + 2 < 4 == 1 && !(3 != 3)", 1)]
        [InlineData("x * 2 <= 20.5", 1)]
        public void ReadsArithmeticComparisonsAndLogic(string expression, double expected)
        {
            Hashtable variables = new Hashtable { { "x", 10 } };
            // Variables come from the Hashtable, so x is 10 and 10 × 2 ≤ 20.5 holds; the
            // comparison allows 9 decimal places.
            Assert.Equal(expected, new ExpressionParser().Parse(expression, variables), 9);
        }

        /// <summary>
        /// An unclosed bracket, a trailing operator, a single '=', a name missing from the
        /// variables and a number with two points all throw FormatException.
        /// </summary>
        [Theory]
        [InlineData("(1 + 2")]
        [InlineData("3 +")]
        [InlineData("4 = 4")]
        [InlineData("NC.Missing > 2")]
        [InlineData("1.2.3")]
        public void ThrowsOnWhatItCannotRead(string expression)
        {
            Assert.Throws<FormatException>(() => new ExpressionParser().Parse(expression, new Hashtable()));
        }
    }

    /// <summary>
    /// One test database for the class: the player Villain with notes of each kind, and Hero.
    /// </summary>
    public sealed class NoteCacheStore : IDisposable
    {
        /// <summary>
        /// The database lives as long as the fixture, and every test in NoteCacheTests shares it.
        /// </summary>
        public readonly TestDatabase Db = new TestDatabase();
        public readonly List<ReadDescription> Definitions = new List<ReadDescription>();

        public NoteCacheStore()
        {
            // Importing the hand makes Villain and Hero known players of the database, which is
            // where Id looks them up.
            Db.Import(@"PokerStars Hand #300000000001:  Hold'em No Limit ($0.05/$0.10 USD) - 2024/02/01 20:00:00 ET
Table 'Gamma' 6-max Seat #1 is the button
Seat 1: Villain ($10 in chips)
Seat 2: Hero ($10 in chips)
Villain: posts small blind $0.05
Hero: posts big blind $0.10
*** HOLE CARDS ***
Villain: folds
Uncalled bet ($0.05) returned to Hero
Hero collected $0.10 from pot
*** SUMMARY ***
Total pot $0.10 | Rake $0
Seat 1: Villain (button) (small blind) folded before Flop
Seat 2: Hero (big blind) collected ($0.10)
");
            // The global list is the same object that Add fills, so every definition added below
            // is visible through it.
            GlobalController.NoteDefinitions = Definitions;
            GlobalController.PlayerLibrary = new PlayerLibrary();
            Player villain = new Player { Name = "Villain", Site = Sites.PokerStars };
            // These values set the expected results: PF notes Opens (priority 5) and Limps (1),
            // then F Folds (9), T Deep and R Critical. Rare has 1 instance against a minimum of 2,
            // and PLO, Ring and MTT differ from a six-max cash request in game type, size or table
            // type.
            Add(villain, "Limps", "PF", 1, 3);
            Add(villain, "Opens", "PF", 5, 4);
            Add(villain, "Rare", "PF", 5, 1).MinimumOccurrences = 2;
            Add(villain, "PLO", "PF", 0, 1).GameType = GameTypes.Omaha;
            Add(villain, "Ring", "PF", 0, 1).GameSize = GameSizes.FullRing;
            Add(villain, "MTT", "PF", 0, 1).TableType = TableTypes.Tournament;
            NoteDetails deep = Add(villain, "Deep", "T", 0, 2);
            deep.MinimumAverageStackRange = 50;
            deep.MaximumAverageStackRange = 100;
            Add(villain, "Critical", "R", 0, 9).Definition.TotalOpportunities = 100;
            Add(villain, "Folds", "F", 9, 5);
            // Writes the pending inserts so the reads are in the database before any test asks for
            // them.
            Db.Database.ProcessPendingInserts(false);
        }

        private NoteDetails Add(Player player, string name, string category, int priority, int instances)
        {
            // Every definition gets 10 total instances, and every note gets 10 opportunities and a
            // six-max size, so only the overrides in the constructor set the notes apart.
            ReadDescription definition = new ReadDescription { Name = name, Category = category, Output = name, NotePriority = priority, TotalInstances = 10 };
            Definitions.Add(definition);
            NoteDetails note = new NoteDetails { Definition = definition, ReadID = definition.ID.ToString(), Prefix = category, Text = name, Instances = instances, Opportunities = 10, GameSize = GameSizes.SixMax };
            Db.Database.PersistRead(player, Sites.PokerStars, note, false);
            return note;
        }

        public void Dispose()
        {
            // ends the cleanup threads of the tests' models
            GlobalController.IsApplicationClosing = true;
            // The pause gives those threads time to see the closing flag before it is cleared and
            // the database disposed.
            Thread.Sleep(1500);
            GlobalController.IsApplicationClosing = false;
            GlobalController.PlayerLibrary = new PlayerLibrary();
            Db.Dispose();
        }
    }

    public class NoteCacheTests : IClassFixture<NoteCacheStore>, IDisposable
    {
        private readonly NoteCacheStore store;
        private readonly List<CaddyModel> models = new List<CaddyModel>();

        public NoteCacheTests(NoteCacheStore store)
        {
            this.store = store;
        }

        public void Dispose()
        {
            // Stopping each model's note cache keeps its background refresh from running past the
            // test.
            foreach (CaddyModel model in models)
                model.PlayerNotes.NoteCache.IsRunning = false;
        }

        private CaddyModel Model()
        {
            string folder = ModelBehindGate.NewFolder();
            GlobalController.OrderedPrefixes = null; // the settings written on first run rank M;PF;F;T;R
            CaddyModel model = ModelBehindGate.Create(Path.Combine(folder, "NoteCaddyDefinitions"), folder, true);
            models.Add(model);
            // the order whose truncation case was mislabelled
            model.Settings.PriorityList = new List<string> { "priority", "opportunities", "relevance", "alphabetical" };
            // The globals are pointed at the fixture's definitions, and the model at its database,
            // after the model is built.
            GlobalController.NoteDefinitions = store.Definitions;
            model.Databases = new List<AbstractPostgre> { store.Db.Database };
            return model;
        }

        private int Id(string name)
        {
            // Ids come from the shared player library, looked up in the test database.
            return GlobalController.PlayerLibrary.GetPlayer(name, Sites.PokerStars, store.Db.Database).Id;
        }

        private List<NoteDetails> Ask(CaddyModel model, string tableName, string gameType = "Holdem NL", int players = 6, string tourney = "", bool critical = false,
            bool omahaPaid = true, int averageStack = 0, int upperLimit = 9999)
        {
            // Every request asks about Villain; tableName decides whether the request is tied to a
            // table.
            return model.PlayerNotes.GetCaddyNotes(store.Db.Database.Name, Id("Villain"), gameType, players, tourney, false, critical, true, omahaPaid, averageStack, upperLimit, tableName);
        }

        private static string Names(IEnumerable<NoteDetails> notes)
        {
            return string.Join(",", notes.Select(n => n.Definition.Name));
        }

        /// <summary>
        /// For the default six-max cash request, every note comes back except Rare and the three
        /// mismatched ones, listed PF, F, T, R and by priority within PF. An average stack of 30
        /// drops Deep (50-100). An upper limit of 2 keeps the two highest priorities, Folds 9 and
        /// Opens 5, and still lists them in prefix order.
        /// </summary>
        [Theory]
        [InlineData("Holdem NL", 6, "", false, true, 0, 9999, "Opens,Limps,Folds,Deep,Critical")]
        [InlineData("Omaha PL", 6, "", false, true, 0, 9999, "PLO")]
        [InlineData("Omaha PL", 6, "", false, false, 0, 9999, "")]
        [InlineData("Holdem NL", 9, "", false, true, 0, 9999, "Ring")]
        [InlineData("Holdem NL", 6, "12345", false, true, 0, 9999, "MTT")]
        [InlineData("Holdem NL", 6, "", true, true, 0, 9999, "Critical")]
        [InlineData("Holdem NL", 6, "", false, true, 30, 9999, "Opens,Limps,Folds,Critical")]
        [InlineData("Holdem NL", 6, "", false, true, 0, 2, "Opens,Folds")]
        public void GetCaddyNotesReturnsTheNotesThatFitTheRequestInPriorityOrder(string gameType, int players, string tourney, bool critical, bool omahaPaid, int averageStack, int upperLimit, string expected)
        {
            Assert.Equal(expected, Names(Ask(Model(), "", gameType, players, tourney, critical, omahaPaid, averageStack, upperLimit)));
        }

        [Fact]
        public void ARequestForATableQueuesThePlayerAndAnnouncesHisLoadedNotes()
        {
            CaddyModel model = Model();
            PlayerNotesLoadedEventArgs loaded = null;
            ManualResetEvent announced = new ManualResetEvent(false);
            model.PlayerNotes.playerNotesLoaded += (s, e) => { loaded = e; announced.Set(); };

            // With a table name, the first request returns nothing and queues Villain; the loaded
            // event then names him, and a repeat request returns the full list.
            Assert.Empty(Ask(model, "Gamma (0.05/0.10)"));
            // Waits up to 10 seconds for the announcement.
            Assert.True(announced.WaitOne(10000));
            Assert.Equal("Villain", loaded.PlayerName);
            Assert.Equal("Opens,Limps,Folds,Deep,Critical", Names(Ask(model, "Gamma (0.05/0.10)")));
        }

        [Fact]
        public void CompositeNotesUseOtherNotesAndTheHostsStatsAndAreDroppedWhenAStatIsNotFound()
        {
            CaddyModel model = Model();
            model.PlayerNotes.NoteCache.IsRunning = false; // no refresh in the background
            model.ActiveNoteDefinitions.Add(new ReadDescription { Name = "Loose", Category = "M", Output = "loose", IsComposite = true, CompositeExpression = "NC.Opens < NC.Folds && HEM.Went_to_SD > 20" });
            model.ActiveNoteDefinitions.Add(new ReadDescription { Name = "Unknown", Category = "M", Output = "unknown", IsComposite = true, CompositeExpression = "HEM.Cold_Call > 1" });
            List<string> asked = new List<string>();
            model.requestStatValue += (s, e) =>
            {
                asked.Add(e.PlayerName + " " + e.RequestedStat);
                e.IsFound = e.RequestedStat == "Went to SD";
                e.ReturnedValue = 25.5m;
            };

            List<NoteDetails> notes = model.PlayerNotes.GetCaddyNotesImmediately(store.Db.Database.Name, Id("Villain"), "Holdem NL", 6, "", false, false, true, true, 0, 9999, "Gamma");

            // Loose holds because Opens stands below Folds (4 against 5 instances in 10) and 25.5
            // > 20, and as an M note it comes first. Unknown is dropped because Cold Call is not
            // found.
            Assert.Equal("Loose,Opens,Limps,Folds,Deep,Critical", Names(notes));
            Assert.Equal(1, notes[0].ExpressionResult);
            // Stats are requested in the order of the definitions.
            Assert.Equal(new[] { "Villain Went to SD", "Villain Cold Call" }, asked);
        }

        private static ReadDescription Definition(string name, string composite)
        {
            return new ReadDescription { Name = name, Category = "M", Output = name, IsComposite = composite != null, CompositeExpression = composite };
        }

        private static NoteDetails Note(ReadDescription definition, int instances, int opportunities)
        {
            return new NoteDetails { Definition = definition, ReadID = definition.ID.ToString(), Prefix = definition.Category, Text = definition.Output, Instances = instances, Opportunities = opportunities };
        }

        private static string Counts(IEnumerable<NoteDetails> notes)
        {
            return string.Join(",", notes.Select(n => n.Text + " " + n.Instances + "/" + n.Opportunities));
        }

        [Fact]
        public void CompositeNotesReadQuotedNamesAndZerosAndDropWhatTheyCannotReckon()
        {
            CaddyModel model = Model();
            ReadDescription openRaise = Definition("Open Raise", null);
            openRaise.IsShowOpportunities = true;
            ReadDescription zero = Definition("ZeroIfMissing", "NC.Nothing + 7");
            zero.IsUseZeroForNotFound = true;
            // NC names that contain spaces are written in double quotes.
            foreach (ReadDescription d in new[] { Definition("Sticky", "(NC.FoldFlop + NC.\"Open Raise\") / 2 >= 30"), zero,
                Definition("Missing", "NC.Nothing + 7"), Definition("Garbled", "NC.FoldFlop >") })
                model.ActiveNoteDefinitions.Add(d);
            List<NoteDetails> notes = new List<NoteDetails> { Note(Definition("FoldFlop", null), 40, 80), Note(openRaise, 30, 100) };
            // Open Raise is shown with opportunities, and the log records it replaced by 30.
            notes[1].ShowOpportunities = true;

            string log;
            NoteCache.SetCompositeNotes(new Player { Name = "Villain" }, notes, model, out log);

            // Composite notes are appended after the two given notes. Sticky's mean of FoldFlop
            // and Open Raise reaches 30, and ZeroIfMissing reads the missing NC.Nothing as 0 and
            // gives 7. Missing and Garbled are dropped, and Garbled leaves a read error in the
            // log.
            Assert.Equal("Sticky 1,ZeroIfMissing 7", string.Join(",", notes.Skip(2).Select(n => n.Definition.Name + " " + n.ExpressionResult)));
            Assert.Contains("Replace: NC.\"Open Raise\" with 30", log);
            Assert.Contains("Error: Cannot read expression", log);
        }

        [Fact]
        public void OtherSessionStatesAnswerFromTheSessionNotesOfTheTable()
        {
            CaddyModel model = Model();
            model.Settings.IsUseSessionNotes = true;
            ReadDescription opens = store.Definitions.First(d => d.Name == "Opens");
            NoteDetails unfit = Note(store.Definitions.First(d => d.Name == "Folds"), 1, 5);
            // With a minimum of 3, this note's single instance falls short, so it is left out of
            // the table session.
            unfit.MinimumOccurrences = 3;
            TablePlayer villain = new TablePlayer { Player = new Player { Id = Id("Villain") }, CurrentHand = new PlayerHand { Hand = new Hand { Text = "hand", Table = new Table { Name = "Gamma" } } } };
            foreach (NoteDetails note in new[] { Note(opens, 3, 5), Note(opens, 2, 5), unfit })
                model.SessionNotes.AddNewSessionNote(villain, "Gamma", note);

            // The two Opens notes combine to 3 + 2 = 5 instances of 5 + 5 = 10 opportunities, and
            // the table name with its stakes suffix matches Gamma.
            model.SessionNotes.EntireTableSession("Gamma");
            Assert.Equal("Opens 5/10", Counts(Ask(model, "Gamma (0.05/0.10)", upperLimit: 1)));
            // Each of the two Opens notes keeps the text of the hand it came from.
            Assert.Equal(new[] { "hand", "hand" }, model.SessionNotes.GetPlayerNoteHistoryHands(Id("Villain"), opens.ID, "Gamma"));
            Assert.Equal("Opens 5/10", Counts(model.PlayerNotes.GetCaddyNotesImmediately(store.Db.Database.Name, Id("Villain"), "Holdem NL", 6, "", false, false, true, true, 0, 1, "Gamma (0.05/0.10)")));

            // After SetAllNotes, a request without a table gets the stored Folds note at 5/10, the
            // highest priority when limited to one, not a sum with the session's 1/5.
            model.SessionNotes.SetAllNotes("Gamma");
            Assert.Equal("Folds 5/10", Counts(Ask(model, "", upperLimit: 1)));
        }

        [Fact]
        public void HeroTablesAnswerFromTheHerosCombinedTableNotes()
        {
            CaddyModel model = Model();
            TablePlayer hero = new TablePlayer { Player = GlobalController.PlayerLibrary.GetPlayer("Hero", Sites.PokerStars, store.Db.Database), CurrentHand = new PlayerHand { Hand = new Hand { Text = "hand" } } };
            ReadDescription folds = store.Definitions.First(d => d.Name == "Folds");
            foreach (NoteDetails note in new[] { Note(folds, 1, 2), Note(folds, 1, 2), Note(store.Definitions.First(d => d.Name == "Opens"), 1, 1) })
                model.HeroTableNotes.AddNewTableNote("Gamma", note, hero);

            // The two Folds notes sum to 2/4 and Opens stays 1/1; Opens, a PF note, comes before
            // Folds, an F note.
            Assert.Equal("Opens 1/1,Folds 2/4", Counts(model.HeroTableNotes.GetHeroTableNotes(store.Db.Database.Name, "Gamma (0.05/0.10)")));
        }

        [Fact]
        public void LastPlayerTableNoteIsTheLatestSetForThatPlayerAndTable()
        {
            CaddyModel model = Model();
            model.PlayerNotes.SetLastPlayerTableNote("Villain", "Gamma", "PF: opens wide");
            model.PlayerNotes.SetLastPlayerTableNote("Villain", "Gamma", "F: folds to cbet");
            model.PlayerNotes.SetLastPlayerTableNote("Villain", "Delta", "T: barrels");

            // Only the latest text for each player and table is kept, so the Delta note does not
            // replace Gamma's, and a player with no note gets an empty string.
            Assert.Equal("F: folds to cbet", model.PlayerNotes.GetLastPlayerTableNote("Villain", "Gamma"));
            Assert.Equal("", model.PlayerNotes.GetLastPlayerTableNote("Hero", "Gamma"));
        }
    }
}
