/*
 * Tests colour coding against a test database filled from three fixed hands: loading and splitting
 * colour rules, finding rules with no known stat, checking stat ranges, running ColorCoder over
 * one or two databases, the stat cache and player badges. Tests share static state in
 * GlobalController (player library, Holdem authorisation, active colour definitions), so
 * ImportHands sets it and Dispose puts it back after each test. Every model made through
 * ModelWithRules is kept so its background threads can be stopped. Rules are written as
 * ColorDefinitions.xml text built by Rule, and that file must exist before LoadColorDefinitions
 * reads it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using NoteCaddy.Business;
using NoteCaddy.Business.ColorCoding;
using RennoRio.Business;
using RennoRio.Business.Database;
using Xunit;

namespace NoteCaddy.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so the fields below
    /// never carry over between tests.
    /// </summary>
    public class ColorTests : IDisposable
    {
        // Three 6-max hands: Anna raises every hand (VPIP and PFR 100 %), Bert calls every raise
        // (VPIP 100 %, PFR 0 %), Cleo folds every hand (VPIP 0 %).
        private const string Hands = @"PokerStars Hand #900000001:  Hold'em No Limit ($0.01/$0.02 USD) - 2024/01/02 12:00:00 ET
Table 'Colour' 6-max Seat #1 is the button
Seat 1: Anna ($2 in chips)
Seat 2: Bert ($2 in chips)
Seat 3: Cleo ($2 in chips)
Bert: posts small blind $0.01
Cleo: posts big blind $0.02
*** HOLE CARDS ***
Anna: raises $0.04 to $0.06
Bert: calls $0.05
Cleo: folds
*** FLOP *** [2c 7d Jh]
Bert: checks
Anna: bets $0.08
Bert: folds
Uncalled bet ($0.08) returned to Anna
Anna collected $0.14 from pot
*** SUMMARY ***
Total pot $0.14 | Rake $0
Board [2c 7d Jh]
Seat 1: Anna (button) collected ($0.14)
Seat 2: Bert (small blind) folded on the Flop
Seat 3: Cleo (big blind) folded before Flop



PokerStars Hand #900000002:  Hold'em No Limit ($0.01/$0.02 USD) - 2024/01/02 12:01:00 ET
Table 'Colour' 6-max Seat #2 is the button
Seat 1: Anna ($2.08 in chips)
Seat 2: Bert ($1.94 in chips)
Seat 3: Cleo ($1.98 in chips)
Cleo: posts small blind $0.01
Anna: posts big blind $0.02
*** HOLE CARDS ***
Bert: calls $0.02
Cleo: folds
Anna: raises $0.06 to $0.08
Bert: calls $0.06
*** FLOP *** [3s 8h Kd]
Anna: bets $0.10
Bert: folds
Uncalled bet ($0.10) returned to Anna
Anna collected $0.17 from pot
*** SUMMARY ***
Total pot $0.17 | Rake $0
Board [3s 8h Kd]
Seat 1: Anna (big blind) collected ($0.17)
Seat 2: Bert (button) folded on the Flop
Seat 3: Cleo (small blind) folded before Flop



PokerStars Hand #900000003:  Hold'em No Limit ($0.01/$0.02 USD) - 2024/01/02 12:02:00 ET
Table 'Colour' 6-max Seat #3 is the button
Seat 1: Anna ($2.17 in chips)
Seat 2: Bert ($1.86 in chips)
Seat 3: Cleo ($1.97 in chips)
Anna: posts small blind $0.01
Bert: posts big blind $0.02
*** HOLE CARDS ***
Cleo: folds
Anna: raises $0.04 to $0.06
Bert: calls $0.04
*** FLOP *** [4c 9h Qs]
Anna: bets $0.10
Bert: folds
Uncalled bet ($0.10) returned to Anna
Anna collected $0.12 from pot
*** SUMMARY ***
Total pot $0.12 | Rake $0
Board [4c 9h Qs]
Seat 1: Anna (small blind) collected ($0.12)
Seat 2: Bert (big blind) folded on the Flop
Seat 3: Cleo (button) folded before Flop
";

        /// <summary>
        /// Every model made by ModelWithRules, so Dispose can stop each model's note cache.
        /// </summary>
        private readonly List<CaddyModel> models = new List<CaddyModel>();
        /// <summary>
        /// Set only by ImportHands; it stays null in tests that never import hands, which Dispose
        /// checks.
        /// </summary>
        private TestDatabase db;

        public void Dispose()
        {
            // Only when a model was made are there threads to stop; the flag is static, so the
            // pause lets them see it before it is cleared again.
            if (models.Count > 0)
            {
                foreach (CaddyModel model in models)
                    model.PlayerNotes.NoteCache.IsRunning = false;
                // ends the models' cleanup threads
                GlobalController.IsApplicationClosing = true;
                // The 1.5 second wait gives the threads time to observe the closing flag; clearing
                // it afterwards keeps it false for the next test.
                Thread.Sleep(1500);
                GlobalController.IsApplicationClosing = false;
            }
            // Undo what ImportHands set, so the next test starts unauthorised with an empty player
            // library.
            GlobalController.IsHoldemAuthorized = false;
            GlobalController.PlayerLibrary = new PlayerLibrary();
            if (db != null)
                db.Dispose();
        }

        /// <summary>
        /// Each range is "stat:minimum:maximum" split on colons, so "BB/100:-5:-5" gives stat
        /// BB/100 with both bounds -5. Extra is pasted in raw after the prefix for elements such as
        /// IsInactive, BadgeIndex or Priority; nothing is escaped, so every value must already be
        /// valid XML text.
        /// </summary>
        private static string Rule(string description, string prefix, string extra, params string[] ranges)
        {
            return "<ColorDefinition><Description>" + description + "</Description><Prefix>" + prefix + "</Prefix>" + extra + "<ColorStatRanges>"
                + string.Concat(ranges.Select(r => r.Split(':')).Select(r => "<ColorStatRange><StatName>" + r[0] + "</StatName><Minimum>" + r[1] + "</Minimum><Maximum>" + r[2] + "</Maximum></ColorStatRange>"))
                + "</ColorStatRanges></ColorDefinition>";
        }

        /// <summary>
        /// Each model gets a new folder as its output path. With no rules no file is written, and
        /// the first test checks that loading then writes the default file.
        /// </summary>
        private CaddyModel ModelWithRules(params string[] rules)
        {
            string folder = ModelBehindGate.NewFolder();
            CaddyModel model = ModelBehindGate.Create(Path.Combine(folder, "NoteCaddyDefinitions"), folder, false);
            models.Add(model);
            if (rules.Length > 0)
                File.WriteAllText(Path.Combine(folder, "ColorDefinitions.xml"), "<ColorManager><Definitions>" + string.Concat(rules) + "</Definitions></ColorManager>");
            // Must follow the file write, or the rules would not be read.
            model.LoadColorDefinitions();
            return model;
        }

        /// <summary>
        /// The database is new, so all three hands must be added; the library is replaced so no
        /// player object from an earlier test is looked up.
        /// </summary>
        private void ImportHands()
        {
            db = new TestDatabase();
            Assert.Equal(3, db.Import(Hands));
            GlobalController.PlayerLibrary = new PlayerLibrary();
            GlobalController.IsHoldemAuthorized = true;
        }

        /// <summary>
        /// With no file, the defaults give 5 active rules and none inactive, among them one with
        /// badge 11 and a VPIP minimum of 40 and one with badge -1; GlobalController receives the
        /// same 5.
        /// </summary>
        [Fact]
        public void LoadColorDefinitionsWritesDefaultsSplitsActiveFromInactiveAndAsksTheHostForOtherStats()
        {
            CaddyModel model = ModelWithRules();
            Assert.True(File.Exists(Path.Combine(model.OutputPath, "ColorDefinitions.xml")));
            Assert.Equal(5, model.ActiveColorDefinitions.Count);
            Assert.Empty(model.InactiveColorDefinitions);
            Assert.Contains(model.ActiveColorDefinitions, d => d.BadgeIndex == 11 && d.ColorStatRanges.Any(r => r.StatName == "VPIP" && r.Minimum == 40));
            Assert.Contains(model.ActiveColorDefinitions, d => d.BadgeIndex == -1);
            Assert.Equal(5, GlobalController.ActiveColorDefinitions.Count);

            // 3Bet is not one of the model's own stats, so checking it raises requestStatValue.
            model = ModelWithRules(Rule("On", "", "", "3Bet:5:10"), Rule("Off", "", "<IsInactive>true</IsInactive>", "3Bet:5:10"));
            Assert.Equal(new[] { "On" }, model.ActiveColorDefinitions.Select(d => d.Description));
            Assert.Equal(new[] { "Off" }, model.InactiveColorDefinitions.Select(d => d.Description));

            List<HM2StatValueRequestEventArgs> asked = new List<HM2StatValueRequestEventArgs>();
            // The handler reports the stat found only for the first name, always with value 7.
            model.requestStatValue += (s, e) =>
            {
                asked.Add(e);
                e.IsFound = e.PlayerName == "Anna";
                e.ReturnedValue = 7;
            };
            string failed;
            // 7 lies inside 5..10, so the active rule passes. The inactive rule is still checked
            // directly, and for the second name the stat is not found, which gives the failure
            // text "3Bet not found".
            Assert.True(model.ActiveColorDefinitions[0].IsStatsMeetCriteria("Anna", Sites.PokerStars, new PlayerStats(), new List<AbstractPostgre>(), false, out failed, true));
            Assert.Equal("3Bet", asked[0].RequestedStat);
            // The event carries the host's site number from GetHemSite, not the Sites value
            // itself.
            Assert.Equal(AbstractPostgre.GetHemSite(Sites.PokerStars), asked[0].Site);
            Assert.False(model.InactiveColorDefinitions[0].IsStatsMeetCriteria("Bert", Sites.PokerStars, new PlayerStats(), new List<AbstractPostgre>(), false, out failed, true));
            Assert.Equal("3Bet not found", failed);
        }

        /// <summary>
        /// The host is told to know only VPIP. A rule whose every stat is unknown is listed as
        /// broken, moved to the inactive list and marked IsInactive. A rule with one known stat, or
        /// with no ranges at all, stays active in its order.
        /// </summary>
        [Fact]
        public void FindBrokenDefinitionsDeactivatesOnlyRulesWithoutAnyKnownStat()
        {
            CaddyModel model = ModelWithRules(Rule("Unknown", "", "", "Fold to 3Bet:0:50"), Rule("Partly", "", "", "VPIP:0:50", "Fold to 3Bet:0:50"), Rule("NoRanges", "", ""));
            model.statsTypesRequested += (s, e) => e.Stats = new List<HM2Stat> { new HM2Stat { Name = "VPIP", DisplayName = "VP$IP" } };

            model.FindBrokenDefinitions();

            Assert.Equal(new[] { "Unknown" }, model.BrokenColorDefinitions);
            Assert.Equal(new[] { "Partly", "NoRanges" }, model.ActiveColorDefinitions.Select(d => d.Description));
            Assert.True(model.InactiveColorDefinitions.Single().IsInactive);
        }

        [Fact]
        public void StatRangesReadTheirOwnStatAndHoldTheirBoundsInclusive()
        {
            // Each bound equals the stat it reads: VPIP reads Vpip, PFR reads BetRaisePre, BB/100
            // reads WinRate and Hands reads VpipSample. The first rule passes only if both bounds
            // are inclusive.
            PlayerStats stats = new PlayerStats { Vpip = 40, BetRaisePre = 20, WinRate = -5, VpipSample = 120 };
            string failed;
            CaddyModel model = ModelWithRules(Rule("All", "", "", "VPIP:40:40", "PFR:20:20", "BB/100:-5:-5", "Hands:120:120"), Rule("Pfr", "", "", "VPIP:0:100", "PFR:21:100"));
            Assert.True(model.ActiveColorDefinitions[0].IsStatsMeetCriteria("Anna", Sites.PokerStars, stats, new List<AbstractPostgre>(), false, out failed, true));
            Assert.Equal("", failed);
            // PFR 20 is below the minimum 21, so the check fails and the text starts with the stat
            // name and its value; a pass leaves the text empty.
            Assert.False(model.ActiveColorDefinitions[1].IsStatsMeetCriteria("Anna", Sites.PokerStars, stats, new List<AbstractPostgre>(), false, out failed, true));
            Assert.StartsWith("PFR 20", failed);
        }

        /// <summary>
        /// Runs the coder on the imported database and collects each reported name with its rule
        /// description, or null when no rule matched. Events may arrive from worker threads, hence
        /// the lock. Dictionary.Add throws on a repeated name, so a player reported twice fails the
        /// test. The wait allows up to 20 seconds for processComplete.
        /// </summary>
        private Dictionary<string, string> RunColorCoder(List<ColorDefinition> rules, List<string> vips, List<string> blacks, int minimumHands, int maximumHands, bool isUseFilters)
        {
            Dictionary<string, string> coded = new Dictionary<string, string>();
            ManualResetEvent complete = new ManualResetEvent(false);
            ColorCoder coder = new ColorCoder(rules, new DateTime(2024, 1, 1), new DateTime(2024, 1, 3), new List<AbstractPostgre> { db.Database }, Sites.PokerStars,
                true, false, "", 0, vips, blacks, minimumHands, maximumHands, 1, isUseFilters, true);
            coder.playerProcessed += (s, e) => { lock (coded) coded.Add(e.PlayerName, e.ColorCode == null ? null : e.ColorCode.Description); };
            coder.processComplete += (s, e) => complete.Set();
            coder.StartProcessing();
            Assert.True(complete.WaitOne(20000));
            return coded;
        }

        /// <summary>
        /// Traced from the hands: the raiser nets +0.08, +0.09 and +0.06, which is 11.5 big blinds
        /// of 0.02 over 3 hands, or about 383 bb/100. That lies in 300..400 with PFR 100 and
        /// exactly 3 hands, so the first rule is met. The caller has VPIP 100 but PFR 0, so only
        /// the second rule is met, and the player who folds every hand meets neither.
        /// </summary>
        [Fact]
        public void ColorCoderGivesEachPlayerTheFirstRuleHisStatsMeetWithinTheFilters()
        {
            ImportHands();
            List<ColorDefinition> rules = ModelWithRules(Rule("Raiser", "", "", "PFR:50:100", "BB/100:300:400", "Hands:3:3"), Rule("Caller", "", "", "VPIP:50:100")).ActiveColorDefinitions.ToList();

            Dictionary<string, string> coded = RunColorCoder(rules, new List<string>(), new List<string>(), 0, 0, false);
            Assert.Equal(new Dictionary<string, string> { { "Anna", "Raiser" }, { "Bert", "Caller" }, { "Cleo", null } }, coded);

            // The second player gets no colour here: that name is in the second list, even though
            // it also appears in the first list in another case. Hand bounds of 3..3 still let the
            // raiser through.
            coded = RunColorCoder(rules, new List<string> { "ANNA", "bert" }, new List<string> { "Bert" }, 3, 3, true);
            Assert.Equal(new Dictionary<string, string> { { "Anna", "Raiser" }, { "Bert", null }, { "Cleo", null } }, coded);

            // Every player has exactly 3 hands, so a minimum of 4 or a maximum of 2 leaves all
            // players uncoloured.
            Assert.All(RunColorCoder(rules, new List<string>(), new List<string>(), 4, 0, true).Values, Assert.Null);
            Assert.All(RunColorCoder(rules, new List<string>(), new List<string>(), 0, 2, true).Values, Assert.Null);
        }

        /// <summary>
        /// Both databases hold the same three hands and two workers run. Each handler sleeps 300
        /// ms, and the snapshot taken at completion must already hold each player once: every
        /// report has finished before processComplete, and a player found in both databases is
        /// reported only once.
        /// </summary>
        [Fact]
        public void ColorCoderWithSeveralWorkersReportsAPlayerOfTwoDatabasesOnceBeforeItCompletes()
        {
            ImportHands();
            using (TestDatabase second = new TestDatabase())
            {
                second.Import(Hands);
                List<ColorDefinition> rules = ModelWithRules(Rule("Caller", "", "", "VPIP:50:100")).ActiveColorDefinitions.ToList();
                List<string> reported = new List<string>();
                string[] atCompletion = null;
                ManualResetEvent complete = new ManualResetEvent(false);
                ColorCoder coder = new ColorCoder(rules, new DateTime(2024, 1, 1), new DateTime(2024, 1, 3), new List<AbstractPostgre> { db.Database, second.Database },
                    Sites.PokerStars, true, false, "", 0, new List<string>(), new List<string>(), 0, 0, 2, false, false);
                coder.playerProcessed += (s, e) => { Thread.Sleep(300); lock (reported) reported.Add(e.PlayerName); };
                coder.processComplete += (s, e) => { lock (reported) atCompletion = reported.ToArray(); complete.Set(); };
                coder.StartProcessing();
                Assert.True(complete.WaitOne(20000));
                Assert.Equal(new[] { "Anna", "Bert", "Cleo" }, atCompletion.OrderBy(n => n));
            }
        }

        [Fact]
        public void StatsAskedFromATableComeFromTheCacheUntilTheNoteCacheRefreshesThem()
        {
            ImportHands();
            CaddyModel model = ModelWithRules();
            model.Databases = new List<AbstractPostgre> { db.Database };
            Player bert = GlobalController.PlayerLibrary.GetPlayer("Bert", Sites.PokerStars, db.Database);

            // The caller has VPIP 100, PFR 0 and 3 hands in the sample.
            List<PlayerStats> first = CacheManager.GetPlayerStats(bert, model.Databases, Sites.PokerStars, true, false, true, false);
            Assert.Equal(new[] { 100m, 0m, 3m }, new[] { first.Single().Vpip, first.Single().BetRaisePre, first.Single().VpipSample });
            // A second request with other flags returns the same list object from the cache and
            // queues the player for refresh.
            Assert.Same(first, CacheManager.GetPlayerStats(bert, model.Databases, Sites.PokerStars, true, false, false, true));
            Assert.Contains("Bert", CacheManager.PlayersForRefresh);

            // Fetching this player's notes through the note cache takes the player off the refresh
            // queue, so the next request builds a new list.
            model.PlayerNotes.NoteCache.GetPlayerNotes(bert.Id, db.Database, "Holdem", 6, "", true, false, true, true, 0, 9999, "", true);
            Assert.DoesNotContain("Bert", CacheManager.PlayersForRefresh);
            List<PlayerStats> refreshed = CacheManager.GetPlayerStats(bert, model.Databases, Sites.PokerStars, true, false, false, false);
            Assert.NotSame(first, refreshed);
            // The caller loses 0.06, 0.08 and 0.06, which is -10 big blinds over 3 hands, or
            // -1000/3 bb/100.
            Assert.Equal(-1000m / 3, refreshed.Single().WinRate);
        }

        [Fact]
        public void PlayerBadgesComeFromBadgeNotesAndMetColourRulesFilteredByPrefix()
        {
            ImportHands();
            ReadDescription opens = new ReadDescription { ID = Guid.NewGuid(), Name = "Opens", Category = "PF", BadgeIndex = 3 };
            GlobalController.NoteDefinitions = new List<ReadDescription> { opens };
            string image = Path.Combine(ModelBehindGate.NewFolder(), "mine.png");
            new Bitmap(1, 1).Save(image, System.Drawing.Imaging.ImageFormat.Png);
            // Priorities 3, 2 and 1 order the badges of the met rules. The rule with priority 4
            // has no badge and the inactive rule is skipped, so neither shows.
            CaddyModel model = ModelWithRules(
                Rule("Raiser", "PF", "<BadgeIndex>5</BadgeIndex><Priority>3</Priority>", "PFR:50:100"),
                Rule("Caller", "Fish", "<BadgeFile>" + image + "</BadgeFile><Priority>2</Priority>", "VPIP:50:100"),
                Rule("Noted", "", "<BadgeIndex>7</BadgeIndex><Priority>1</Priority><RequiredNoteCaddy><ReadRangeHolder><DefinitionID>" + opens.ID
                    + "</DefinitionID><Minimum>1</Minimum><Maximum>5</Maximum></ReadRangeHolder></RequiredNoteCaddy>"),
                Rule("Plain", "PF", "<Priority>4</Priority>", "VPIP:0:100"),
                Rule("Off", "PF", "<BadgeIndex>8</BadgeIndex><IsInactive>true</IsInactive>", "VPIP:0:100"));
            model.AllNoteDefinitions.Add(opens);
            model.ActiveNoteDefinitions.Add(opens);
            model.Databases = new List<AbstractPostgre> { db.Database };
            // Indexes 0..37 give every numbered badge used here (3, 5 and 7) a bitmap.
            model.BadgeMappings = Enumerable.Range(0, 38).ToDictionary(i => i, i => new Badge { Index = i, Bitmap = new Bitmap(1, 1) });
            Player anna = GlobalController.PlayerLibrary.GetPlayer("Anna", Sites.PokerStars, db.Database);
            // Stores a read of the Opens definition for the raiser, which the Noted rule requires
            // within 1..5.
            db.Database.PersistRead(anna, Sites.PokerStars, new NoteDetails
            {
                ReadID = opens.ID.ToString(), Definition = opens, Prefix = "PF", Text = "Opens", Instances = 2, Opportunities = 3,
                GameType = GameTypes.Holdem, GameSize = GameSizes.SixMax, TableType = TableTypes.Cash, GuiltyHands = new List<int>()
            }, false);
            Func<string, string, List<Badge>> badges = (name, prefix) => model.PlayerNotes.GetPlayerBadges(db.Name,
                GlobalController.PlayerLibrary.GetPlayer(name, Sites.PokerStars, db.Database).Id, "Holdem", 6, 0, "", true, true, "", prefix);

            List<Badge> annas = badges("Anna", "");
            // The note badge comes first, then colour badges in falling priority. An index badge's
            // ImageSource is its number as text and a file badge's ImageSource is its path.
            Assert.Equal(new[] { "3", "5", image, "7" }, annas.Select(b => b.ImageSource));
            Assert.Equal(new[] { "Opens", "Raiser", "Caller", "Noted" }, annas.Select(b => b.Description));
            Assert.All(annas, b => Assert.NotNull(b.Bitmap));
            // With prefix PF the Fish rule is dropped, while the note, the PF rule and the rule
            // with an empty prefix stay.
            Assert.Equal(new[] { "3", "5", "7" }, badges("Anna", "PF").Select(b => b.ImageSource));
            // The caller meets only the VPIP rule and has no stored read, and the player who folds
            // every hand meets no rule, so he gets no badges.
            Assert.Equal(new[] { image }, badges("Bert", "").Select(b => b.ImageSource));
            Assert.Empty(badges("Cleo", ""));
        }
    }
}
