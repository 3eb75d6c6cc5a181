/*
 * Runs note definitions over one parsed hand and checks which players get notes, with what counts,
 * status, guilty party and formatted text. Each test builds ReadDescription objects through small
 * helpers that attach preflop and flop action filters. It then gives the parsed Hand to a
 * NoteProcessor built with those definitions and collects every player's notes, and the last test
 * also passes a note through NoteFormatter. The hand's ID is set to 5 so that number shows in the
 * guilty-hands lists.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using NoteCaddy.Business;
using RennoRio.Business;
using RennoRio.Business.Database;
using Xunit;

namespace NoteCaddy.Tests
{
    public class MatchingTests
    {
        // Dave (UTG) raises, Finn (CO) calls; Dave bets the flop, Finn calls; both check the turn;
        // Dave bets the river, Finn calls; Dave's queens beat Finn's pair.
        private const string History = @"PokerStars Hand #200000000001:  Hold'em No Limit ($0.50/$1 USD) - 2020/01/01 12:00:00 ET
Table 'Alpha' 6-max Seat #1 is the button
Seat 1: Anna ($100 in chips)
Seat 2: Bert ($100 in chips)
Seat 3: Cleo ($100 in chips)
Seat 4: Dave ($100 in chips)
Seat 5: Emma ($100 in chips)
Seat 6: Finn ($100 in chips)
Bert: posts small blind $0.50
Cleo: posts big blind $1
*** HOLE CARDS ***
Dealt to Finn [Ah Qc]
Dave: raises $2 to $3
Emma: folds
Finn: calls $3
Anna: folds
Bert: folds
Cleo: folds
*** FLOP *** [Qs 7h 2c]
Dave: bets $4
Finn: calls $4
*** TURN *** [Qs 7h 2c] [9d]
Dave: checks
Finn: checks
*** RIVER *** [Qs 7h 2c 9d] [3s]
Dave: bets $10
Finn: calls $10
*** SHOW DOWN ***
Dave: shows [Qh Qd] (three of a kind, Queens)
Finn: shows [Ah Qc] (a pair of Queens)
Dave collected $35.50 from pot
*** SUMMARY ***
Total pot $35.50 | Rake $0
Board [Qs 7h 2c 9d 3s]
Seat 1: Anna (button) folded before Flop (didn't bet)
Seat 2: Bert (small blind) folded before Flop
Seat 3: Cleo (big blind) folded before Flop
Seat 4: Dave showed [Qh Qd] and won ($35.50) with three of a kind, Queens
Seat 5: Emma folded before Flop (didn't bet)
Seat 6: Finn showed [Ah Qc] and lost with a pair of Queens
";

        /// <summary>
        /// Parsing on each call gives every test its own Hand; ID 5 is the number that appears in
        /// GuiltyHands.
        /// </summary>
        private static Hand Parse()
        {
            Hand hand = HandHistoryParser.Parse(History);
            hand.ID = 5;
            return hand;
        }

        private static PlayerActionFilterCollection Filter(params string[] actions)
        {
            // Each string is one allowed action name for a street, and the whole collection
            // becomes one alternative filter.
            return new PlayerActionFilterCollection() { Actions = actions.ToList() };
        }

        private static ReadDescription Definition(string output, PlayerActionFilterCollection preflop, PlayerActionFilterCollection flop)
        {
            // Name and Output are the same text, so the note Text asserts show the given output.
            ReadDescription definition = new ReadDescription() { Name = output, Category = "F", Output = output };
            // A null filter leaves that street unfiltered, and the noFilters definition in the
            // first test passes both as null.
            if (preflop != null) definition.PreflopActionFilters.Add(preflop);
            if (flop != null) definition.FlopActionFilters.Add(flop);
            return definition;
        }

        /// <summary>
        /// Every player's notes from the definitions, as NoteProcessor's hand handler gathers them.
        /// </summary>
        private static List<NoteDetails> Notes(Hand hand, params ReadDescription[] definitions)
        {
            // Only the definitions are real inputs here; the other constructor arguments are empty
            // lists, nulls, zeros and false.
            NoteProcessor processor = new NoteProcessor(null, new List<AbstractPostgre>(), 1, new ObservableCollection<ReadDescription>(definitions), false, null,
                new List<ColorDefinition>(), false, false, false, false, false, false, 0, 0, false);
            // Notes are gathered from each player's CurrentHand in turn, so a player whose hand
            // fits no definition adds nothing.
            return hand.PlayersByName.Values.SelectMany(p => processor.GetPlayerNotes(p.CurrentHand, processor.Definitions, new List<ColorDefinition>(), processor.Databases, false, null)).ToList();
        }

        [Fact]
        public void DefinitionsFindInstancesOpportunitiesAndNothingElse()
        {
            ReadDescription raiseBet = Definition("raise, c-bet", Filter("Raise"), Filter("Bet1"));
            ReadDescription callBet = Definition("call, bet", Filter("Call"), Filter("Bet1"));
            ReadDescription noFilters = Definition("nothing", null, null);
            raiseBet.IsShowOpportunities = callBet.IsShowOpportunities = noFilters.IsShowOpportunities = true;

            List<NoteDetails> notes = Notes(Parse(), raiseBet, callBet, noFilters);

            // Dave raises and bets the flop, so raiseBet records one instance in hand 5. Finn
            // calls preflop but calls again on the flop, so callBet gets an opportunity without an
            // instance, listed as hand -5. The definition with no filters gives no note at all.
            Assert.Equal(new[] { "Dave raise, c-bet 1/1 5", "Finn call, bet 0/1 -5" },
                notes.Select(n => n.PlayerName + " " + n.Text + " " + n.Instances + "/" + n.Opportunities + " " + string.Join(",", n.GuiltyHands)).OrderBy(s => s));
        }

        [Fact]
        public void ReadStatusAndOpportunityTellWhereAHandFailed()
        {
            Hand hand = Parse();
            // Preflop filters allow Call or Raise; flop filters allow Bet1 or Fold, or Bet1
            // followed by further actions.
            ReadDescription definition = Definition("call, bet", Filter("Call"), Filter("Bet1", "Fold"));
            definition.PreflopActionFilters.Add(Filter("Raise"));
            definition.FlopActionFilters.Add(new PlayerActionFilterCollection() { Actions = { "Bet1" }, AllowFurtherActions = true });
            string status, guilty;
            bool opportunity;

            // Emma folds preflop, which matches no preflop filter, so there is no opportunity and
            // the status names the preflop step.
            Assert.False(definition.GetReadFromHand(hand.PlayersByName["Emma"].CurrentHand, null, null, false, out status, out opportunity, out guilty, false));
            Assert.False(opportunity);
            Assert.Contains("preflop", status);
            // Finn passes preflop through Call, but his flop Call matches no flop filter, so the
            // hand counts as an opportunity and the status names his flop action.
            Assert.False(definition.GetReadFromHand(hand.PlayersByName["Finn"].CurrentHand, null, null, false, out status, out opportunity, out guilty, false));
            Assert.True(opportunity);
            Assert.Contains("flop actions (Call)", status);
            // Dave's Raise matches only the second preflop collection, so collections added to the
            // same list act as alternatives.
            Assert.True(definition.GetReadFromHand(hand.PlayersByName["Dave"].CurrentHand, null, null, false, out status, out opportunity, out guilty, false));
        }

        [Fact]
        public void APreviousActionMarkedForTheNoteNamesTheGuiltyParty()
        {
            ReadDescription definition = Definition("called a raise", Filter("Call"), null);
            definition.PreviousPreflopactions.Add(new PreviousPreflopAction() { Action = "Raise", IsGiveNoteToThisPlayer = true });

            List<NoteDetails> notes = Notes(Parse(), definition);

            // Finn's call after Dave's raise gives Finn the note while naming Dave as the guilty
            // party.
            Assert.Equal(new[] { "Finn gives Dave 1/1" }, notes.Select(n => n.PlayerName + " gives " + n.GuiltyParty + " " + n.Instances + "/" + n.Opportunities));
        }

        [Fact]
        public void PartitionRangesPickTheRangeOfTheHandOrDropTheNote()
        {
            ReadDescription byPlayers = Definition("raise", Filter("Raise"), null);
            byPlayers.PlayerPartitionRanges.Add(new PartitionRange() { Minimum = 2, Maximum = 4 });
            byPlayers.PlayerPartitionRanges.Add(new PartitionRange() { Minimum = 5, Maximum = 9 });
            ReadDescription byStack = Definition("raise", Filter("Raise"), null);
            byStack.AverageStackPartitionRanges.Add(new PartitionRange() { Minimum = 0, Maximum = 50 });

            // The six-player hand falls in the 5-9 range, not 2-4, and the note keeps that range.
            // The stack definition allows an average of at most 50, but everyone starts with 100
            // big blinds, so it gives no note.
            NoteDetails note = Notes(Parse(), byPlayers, byStack).Single();

            Assert.Equal(byPlayers, note.Definition);
            Assert.Equal(new object[] { GameSizes.ThirteenPlayer, 5, 9 }, new object[] { note.GameSize, note.MinimumPlayerRange, note.MaximumPlayerRange });
        }

        [Fact]
        public void TheFormatterFillsTheTokensFromTheHand()
        {
            Hand hand = HandHistoryParser.Parse(History.Replace("$4", "$25").Replace("$35.50", "$77.50")); // 97 BB behind on the flop, 72 on the turn and river
            ReadDescription definition = Definition("$pfaction from $pfposition, $flopaction on $flopboard with $cardrange ($gamesize) and $winorlose at $flopeffectivestack/$turneffectivestack/$rivereffectivestack", Filter("Raise"), Filter("Bet1"));
            NoteDetails note = Notes(hand, definition).Single();
            // The mappings are loaded from a path inside a fresh, empty folder.
            NoteFormatter formatter = new NoteFormatter(WordMappings.LoadFromFile(Path.Combine(ModelBehindGate.NewFolder(), "defaultmappings.xml")), false);

            string text = formatter.GetFormattedOutput(note, hand.PlayersByName[note.PlayerName].CurrentHand);

            // Here 97 big blinds on the flop reads as 75+ BB, and the 72 left for the turn and
            // river reads as 25-75 BB; Dave's queens show as {QQ} and the six-max table as 6m.
            Assert.Equal("raise from Under the Gun, bet on Q72r with {QQ} (6m) and won at 75+ BB/25-75 BB/25-75 BB", text);
        }
    }
}
