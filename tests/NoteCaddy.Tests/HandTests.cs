/*
 * Parses three PokerStars hand histories held as constants and checks what the parser derives from
 * them: game and table facts, board textures, positions, classified preflop and postflop actions
 * with pot sizes, hand classifications and each player's money result. Each test calls
 * HandHistoryParser.Parse or ParseAll, then walks from the Hand through PlayersByName to each
 * player's CurrentHand, whose Hand points back to the same object. The third test joins the
 * constants into one file text to show how ParseAll splits hands and drops an incomplete one. The
 * last test feeds text that must be rejected.
 */
using System;
using System.Linq;
using RennoRio.Business;
using Xunit;

namespace NoteCaddy.Tests
{
    /// <summary>
    /// The three constants are both inputs and expected values: two tests compare the parsed Text
    /// back to them, and the numbers asserted below are traced from their lines, so any edit to a
    /// constant must keep those numbers consistent.
    /// </summary>
    public class HandTests
    {
        // Hero 3-bets Bob's open, Cid calls and folds the flop; Bob bets the river into Hero.
        public const string HoldemCashShowdown = @"PokerStars Hand #200000000001:  Hold'em No Limit ($0.50/$1.00 USD) - 2024/01/15 20:30:00 ET
Table 'Alpha II' 6-max Seat #4 is the button
Seat 1: Ann ($100 in chips)
Seat 2: Bob ($85.50 in chips)
Seat 3: Cid ($120 in chips)
Seat 4: Hero ($100 in chips)
Seat 5: Dee ($40 in chips)
Seat 6: Eve ($100 in chips)
Dee: posts small blind $0.50
Eve: posts big blind $1
*** HOLE CARDS ***
Dealt to Hero [Ah Kd]
Ann: folds
Bob: raises $2 to $3
Cid: calls $3
Hero: raises $8 to $11
Dee: folds
Eve: folds
Bob: calls $8
Cid: calls $8
*** FLOP *** [Ks 7h 2c]
Bob: checks
Cid: checks
Hero: bets $20
Bob: calls $20
Cid: folds
*** TURN *** [Ks 7h 2c] [9h]
Bob: checks
Hero: checks
*** RIVER *** [Ks 7h 2c 9h] [3h]
Bob: bets $40
Hero: calls $40
*** SHOW DOWN ***
Bob: shows [Qs Qh] (a pair of Queens)
Hero: shows [Ah Kd] (a pair of Kings)
Hero collected $151.50 from pot
*** SUMMARY ***
Total pot $154.50 | Rake $3
Board [Ks 7h 2c 9h 3h]
Seat 1: Ann folded before Flop (didn't bet)
Seat 2: Bob showed [Qs Qh] and lost with a pair of Queens
Seat 3: Cid folded on the Flop
Seat 4: Hero (button) showed [Ah Kd] and won ($151.50) with a pair of Kings
Seat 5: Dee (small blind) folded before Flop
Seat 6: Eve (big blind) folded before Flop";

        // Gus check-raises Jo's flop bet with a wrap and shoves the turn; Jo's aces hold.
        public const string OmahaTournament = @"PokerStars Hand #200000000002: Tournament #345678, $1.00+$0.10 USD Omaha Pot Limit - Level II (15/30) - 2024/01/15 21:00:00 ET
Table '345678 1' 9-max Seat #1 is the button
Seat 1: Fay (1500 in chips)
Seat 3: Gus (900 in chips)
Seat 5: Hal (2000 in chips)
Seat 7: Ivy (600 in chips) is sitting out
Seat 8: Jo (1200 in chips)
Fay: posts the ante 5
Gus: posts the ante 5
Hal: posts the ante 5
Jo: posts the ante 5
Gus: posts small blind 15
Hal: posts big blind 30
*** HOLE CARDS ***
Jo: raises 60 to 90
Fay: folds
Gus: calls 75
Hal: folds
*** FLOP *** [8h 9d 2c]
Gus: checks
Jo: bets 100
Gus: raises 300 to 400
Jo: calls 300
*** TURN *** [8h 9d 2c] [Kh]
Gus: bets 405 and is all-in
Jo: calls 405
*** RIVER *** [8h 9d 2c Kh] [3s]
*** SHOW DOWN ***
Gus: shows [Th Jh 7c 6s] (high card King)
Jo: shows [As Ad Kc Qd] (a pair of Aces)
Jo collected 1840 from pot
*** SUMMARY ***
Total pot 1840 | Rake 0
Board [8h 9d 2c Kh 3s]
Seat 1: Fay (button) folded before Flop (didn't bet)
Seat 3: Gus (small blind) showed [Th Jh 7c 6s] and lost with high card King
Seat 5: Hal (big blind) folded before Flop
Seat 8: Jo showed [As Ad Kc Qd] and won (1840) with a pair of Aces";

        // Heads-up: the button opens and the hero folds his big blind.
        public const string FoldedPreflop = @"PokerStars Hand #200000000003:  Hold'em No Limit ($0.05/$0.10 USD) - 2024/01/15 22:00:00 ET
Table 'Beta' 2-max Seat #1 is the button
Seat 1: Kim ($10 in chips)
Seat 2: Lou ($4.50 in chips)
Kim: posts small blind $0.05
Lou: posts big blind $0.10
*** HOLE CARDS ***
Dealt to Lou [7c 2d]
Kim: raises $0.20 to $0.30
Lou: folds
Uncalled bet ($0.20) returned to Kim
Kim collected $0.20 from pot
Kim: doesn't show hand
*** SUMMARY ***
Total pot $0.20 | Rake $0
Seat 1: Kim (button) (small blind) collected ($0.20)
Seat 2: Lou (big blind) folded before Flop";

        [Fact]
        public void HoldemCashHandToShowdown()
        {
            Hand hand = HandHistoryParser.Parse(HoldemCashShowdown);
            // Parse keeps the whole input as Text, unchanged.
            Assert.Equal(HoldemCashShowdown, hand.Text);
            Assert.Equal(200000000001L, hand.HandNumber);
            // PlayersDealtCount is 6 because all six seats hold chips and none sits out.
            Assert.Equal(new object[] { GameTypes.Holdem, GameSizes.SixMax, TableTypes.Cash, Sites.PokerStars, "Alpha II", 1m, 6 },
                new object[] { hand.GameType, hand.GameSize, hand.Table.TableType, hand.Table.Site, hand.Table.Name, hand.BigBlind, hand.PlayersDealtCount });
            // Each later board string repeats the earlier cards, so TurnBoard and RiverBoard are
            // cumulative.
            Assert.Equal(new[] { "Ks 7h 2c", "Ks 7h 2c 9h", "Ks 7h 2c 9h 3h" }, new[] { hand.FlopBoard, hand.TurnBoard, hand.RiverBoard });
            // The board goes from three suits on the flop to two hearts on the turn and three
            // hearts on the river; the test pins one FlushDraws value per street for that run.
            Assert.Equal(new[] { FlushDraws.FlushDrawHigh, FlushDraws.FlushDrawRed, FlushDraws.FlushDrawBloss },
                new[] { hand.BoardTexture.FlopFlushDraw, hand.BoardTexture.TurnFlushDraw, hand.BoardTexture.RiverFlushDraw });
            // Three players see the flop (Bob, Cid, Hero), and Cid's flop fold leaves two for the
            // turn and river.
            Assert.Equal(new[] { 3, 2, 2 }, new[] { hand.PlayersSawFlop, hand.PlayersSawTurn, hand.PlayersSawRiver });
            // 89 is Hero's 100 less the 11 put in preflop; the other flop stacks are Cid 109 and
            // Bob 74.5, so 89 is also the second deepest.
            Assert.Equal(89m, hand.FlopEffectiveStack);

            // The three players who saw the flop; their PlayerHand objects hold the per-hand
            // results checked below.
            PlayerHand hero = hand.PlayersByName["Hero"].CurrentHand, bob = hand.PlayersByName["Bob"].CurrentHand, cid = hand.PlayersByName["Cid"].CurrentHand;
            Assert.True(hero.TablePlayer.IsHero);
            Assert.False(bob.TablePlayer.IsHero);
            Assert.Equal("Bob", bob.TablePlayer.Player.Name);
            Assert.Same(hand, bob.Hand);
            // Hero on seat 4 holds the button, so seats 1 to 6 get UTG, MP, CO, BTN, SB and BB in
            // seat order.
            Assert.Equal(new[] { ExactPositions.UnderTheGun, ExactPositions.MiddlePosition, ExactPositions.Cutoff, ExactPositions.Button, ExactPositions.SmallBlind, ExactPositions.BigBlind },
                new[] { "Ann", "Bob", "Cid", "Hero", "Dee", "Eve" }.Select(n => hand.PlayersByName[n].CurrentHand.ExactPosition).ToArray());
            // DistanceFromButton counts seats backwards from the button: Cid at seat 3 is 1 and
            // Ann at seat 1 is 3, then wrapping round, Eve at seat 6 is 4 and Dee at seat 5 is 5.
            Assert.Equal(new[] { 3, 2, 1, 0, 5, 4 }, new[] { "Ann", "Bob", "Cid", "Hero", "Dee", "Eve" }.Select(n => hand.PlayersByName[n].CurrentHand.DistanceFromButton).ToArray());

            Assert.Equal(new[] { PreflopActions.Raise, PreflopActions.Call }, bob.PreFlopActions.Select(a => a.MyAction).ToArray());
            PreflopAction open = bob.PreFlopActions[0], threeBet = hero.PreFlopActions[0];
            // Bob's open to 3 faces a pot of 1.5 (the 0.5 and 1 blinds), so PotRatio is 3 / 1.5 =
            // 2, and the bet he had to beat was the 1 big blind.
            Assert.Equal(new[] { 3m, 1.5m, 2m, 1m }, new[] { open.Amount, open.PotSize, open.PotRatio, open.LastBetAmount });
            // 85.5 is Bob's own stack; Dee's shorter 40 does not lower it.
            Assert.Equal(85.5m, open.EffectiveStack);
            // Hero's 3-bet to 11 faces 0.5 + 1 + 3 + 3 = 7.5 in the pot.
            Assert.Equal(new object[] { PreflopActions.Raise2, TableActions.Raise, 11m, 7.5m }, new object[] { threeBet.MyAction, threeBet.MyReaction, threeBet.Amount, threeBet.PotSize });
            // The blinds' first PreFlopActions entries are their posts, each recorded with its own
            // action value.
            Assert.Equal(PreflopActions.Blind, hand.PlayersByName["Dee"].CurrentHand.PreFlopActions[0].MyAction);
            Assert.Equal(PreflopActions.RaiseBigBlindAction, hand.PlayersByName["Eve"].CurrentHand.PreFlopActions[0].MyAction);

            PostflopAction bet = hero.FlopActions.Single();
            // The flop pot is 3 × 11 + 0.5 + 1 = 34.5, and Hero acts last from the button, so the
            // bet counts as in position.
            Assert.Equal(new object[] { PostflopActions.Bet1, TableActions.Bet, 20m, 34.5m, true }, new object[] { bet.MyAction, bet.MyReaction, bet.Amount, bet.PotSize, bet.IsInPosition });
            Assert.Equal(new[] { PostflopActions.CheckPassOrNoActionFromBet, PostflopActions.Call }, bob.FlopActions.Select(a => a.MyAction).ToArray());
            Assert.False(bob.FlopActions[0].IsInPosition);
            Assert.Equal(new[] { PostflopActions.Call, PostflopActions.CheckPassOrNoActionFromBet, PostflopActions.Call }, new[] { bob.MyLastFlopAction, bob.MyLastTurnAction, hero.MyLastRiverAction });
            // Cid folded on the flop, yet his last turn action is CheckPassOrNoActionFromBet, so a
            // street a player never reached reads as this value rather than as a fold.
            Assert.Equal(PostflopActions.CheckPassOrNoActionFromBet, cid.MyLastTurnAction);
            Assert.Equal(PreflopActions.Fold, hand.PlayersByName["Ann"].CurrentHand.MyLastPreFlopAction);

            // Substring(1) skips the first character of the HoleCards text and compares only the
            // rest.
            Assert.Equal("AKo", hero.HoleCards.ToString().Substring(1));
            // Subtracting both sides from 170 flips the comparison: it holds when Bob's queens
            // have a smaller HoleCardsValue number than Hero's AKo.
            Assert.True(170 - (int)bob.HoleCards > 170 - (int)hero.HoleCards);
            // Hero pairs the king on the flop and still has top pair on the river board Ks 7h 2c
            // 9h 3h; Bob's queens sit under the king and class as middle pair.
            Assert.Equal(new[] { HandClassifications.TopPair, HandClassifications.TopPair }, new[] { hero.FlopHandClassification, hero.RiverHandClassification });
            Assert.Equal(HandClassifications.MiddlePair, bob.RiverHandClassification);
            Assert.True(hero.RiverHandStrength > bob.RiverHandStrength);
            // Cid's cards are never shown, so he has no classification, and his flop fold with
            // unknown cards sets the implicit-weakness flag but not the strength flag.
            Assert.Equal(HandClassifications.None, cid.FlopHandClassification);
            Assert.True(cid.IsFlopImplicitWeakness);
            Assert.False(cid.IsFlopImplicitStrength || bob.IsRiverImplicitStrength);

            Assert.Equal(new[] { 1, 1, 1, 0 }, new[] { hero.Stats.SawFlop, hero.Stats.ShowedDown, bob.Stats.ShowedDown, cid.Stats.ShowedDown });
            // Hero put in 11 + 20 + 40 = 71 and collected 151.5, netting 151.5 − 71 = 80.5; Bob
            // loses the same 71 and Cid his 11 preflop.
            Assert.Equal(new[] { 151.5m, 71m, 80.5m }, new[] { hero.Stats.AmountWon, hero.Stats.AmountLost, hero.Stats.NetAmount });
            Assert.Equal(-71m, bob.Stats.NetAmount);
            Assert.Equal(-11m, cid.Stats.NetAmount);
            // Hero and Bob are each other's enemy, and Cid's enemy is Hero, the flop bettor he
            // folded to.
            Assert.Equal("Bob", hero.EnemyPlayer.Name);
            Assert.Equal("Hero", bob.EnemyPlayer.Name);
            Assert.Equal("Hero", cid.EnemyPlayer.Name);
            Assert.Equal(StackSizes.Deep, hero.StackClassification);
        }

        [Fact]
        public void OmahaTournamentHand()
        {
            Hand hand = HandHistoryParser.Parse(OmahaTournament);
            // Four players are dealt because Ivy sits out and is left out of PlayersByName; 9-max
            // maps to FullRing.
            Assert.Equal(new object[] { GameTypes.Omaha, GameSizes.FullRing, TableTypes.Tournament, 30m, 4 },
                new object[] { hand.GameType, hand.GameSize, hand.Table.TableType, hand.BigBlind, hand.PlayersDealtCount });
            Assert.False(hand.PlayersByName.ContainsKey("Ivy"));
            // Kh on the turn is the second heart after 8h.
            Assert.Equal(FlushDraws.FlushDrawRed, hand.BoardTexture.TurnFlushDraw);

            PlayerHand gus = hand.PlayersByName["Gus"].CurrentHand, jo = hand.PlayersByName["Jo"].CurrentHand;
            // With Fay on the button and only four dealt, Jo at seat 8 sits just before the button
            // and counts as cutoff.
            Assert.Equal(ExactPositions.Cutoff, jo.ExactPosition);
            Assert.Equal(new[] { PreflopActions.Blind, PreflopActions.Call }, gus.PreFlopActions.Select(a => a.MyAction).ToArray());
            // Gus checks and then raises Jo's bet, so his second flop action is Bet2.
            Assert.Equal(new[] { PostflopActions.CheckPassOrNoActionFromBet, PostflopActions.Bet2 }, gus.FlopActions.Select(a => a.MyAction).ToArray());
            // The pot Gus faces is 20 in antes + 90 each from Jo and Gus + Hal's 30 big blind +
            // Jo's 100 bet = 330; the raise to 400 is the Amount.
            Assert.Equal(new[] { 400m, 330m }, new[] { gus.FlopActions[1].Amount, gus.FlopActions[1].PotSize });
            // The turn shove of 405 is Gus's first bet on that street, hence Bet1; 5 + 90 + 400 +
            // 405 is his whole 900 stack.
            Assert.Equal(PostflopActions.Bet1, gus.MyLastTurnAction);

            Assert.Equal("Th Jh 7c 6s", gus.TablePlayer.MyHoleCards);
            // The short form lists the ranks high to low, J T 7 6.
            Assert.Equal("JT76ss", new Cards(gus.TablePlayer.MyHoleCards).ToShortString());
            // HoleCardsValue has no value for this four-card holding, so it is Unknown.
            Assert.Equal(HoleCardsValue.Unknown, gus.HoleCards);
            Assert.True(jo.PreflopHandStrength > gus.PreflopHandStrength);
            // Both the flop and the turn report 20 straight outs for Gus's wrap.
            Assert.Equal(new[] { 20, 20 }, new[] { gus.FlopStraightOuts, gus.TurnStraightOuts });
            Assert.Equal(HandClassifications.HighCard, gus.RiverHandClassification);
            // Jo's aces sit above every board card, so they class as an over pair, while Gus ends
            // with king high from the board.
            Assert.Equal(HandClassifications.OverPair, jo.RiverHandClassification);

            // Gus loses his whole 900 stack; Jo puts in the same 900 and collects 1840, netting
            // 940; Fay loses only her 5 ante.
            Assert.Equal(new[] { -900m, 940m }, new[] { gus.Stats.NetAmount, jo.Stats.NetAmount });
            Assert.Equal(-5m, hand.PlayersByName["Fay"].CurrentHand.Stats.NetAmount);
            Assert.Equal("Gus", jo.EnemyPlayer.Name);
            Assert.Equal("Jo", gus.EnemyPlayer.Name);
        }

        [Fact]
        public void HandFoldedPreflopAmongOthersOfAFile()
        {
            // Hands are separated by blank lines, and the Omaha text is cut after 400 characters,
            // long before its summary, so it cannot form a complete hand.
            string file = HoldemCashShowdown + "\r\n\r\n\r\n" + FoldedPreflop + "\r\n\r\n\r\n" + OmahaTournament.Substring(0, 400);
            var hands = HandHistoryParser.ParseAll(file);
            // ParseAll returns only the two complete hands, in file order; the cut hand is dropped
            // without an exception.
            Assert.Equal(new[] { 200000000001L, 200000000003L }, hands.Select(h => h.HandNumber).ToArray());
            Hand hand = hands[1];
            // The parsed Text excludes the blank lines around it.
            Assert.Equal(FoldedPreflop, hand.Text);
            Assert.Equal(GameSizes.HeadsUp, hand.GameSize);
            // A hand that ends preflop has no FlopBoard.
            Assert.Null(hand.FlopBoard);
            Assert.Equal(0, hand.PlayersSawFlop);

            PlayerHand kim = hand.PlayersByName["Kim"].CurrentHand, lou = hand.PlayersByName["Lou"].CurrentHand;
            // Heads-up, Kim posts the small blind from the button and is classed as Button, not
            // SmallBlind.
            Assert.Equal(new[] { ExactPositions.Button, ExactPositions.BigBlind }, new[] { kim.ExactPosition, lou.ExactPosition });
            Assert.Equal(PreflopActions.Raise, kim.MyLastPreFlopAction);
            Assert.Equal(new object[] { PreflopActions.Fold, TableActions.Fold }, new object[] { lou.MyLastPreFlopAction, lou.PreFlopActions.Last().MyReaction });
            // Lou never sees a flop, yet his last flop action is CheckPassOrNoActionFromBet.
            Assert.Equal(PostflopActions.CheckPassOrNoActionFromBet, lou.MyLastFlopAction);
            Assert.Equal("72o", lou.HoleCards.ToString().Substring(1));
            Assert.Equal("Kim", lou.EnemyPlayer.Name);
            // Lou's enemy is Kim, who raised him out, while Kim has no enemy at all.
            Assert.Null(kim.EnemyPlayer);
            // Kim puts in 0.30, gets 0.20 back as the uncalled bet and collects 0.20, so he nets
            // 0.10, which is Lou's lost big blind.
            Assert.Equal(new[] { 0.1m, -0.1m }, new[] { kim.Stats.NetAmount, lou.Stats.NetAmount });
            Assert.Equal(new[] { 0, 0 }, new[] { lou.Stats.SawFlop, lou.Stats.ShowedDown });
        }

        /// <summary>
        /// Plain prose and a history that stops right after the small blind post both throw
        /// FormatException from Parse, whereas ParseAll drops an incomplete hand silently.
        /// </summary>
        [Theory]
        [InlineData("Hello, this is not a hand history.")]
        [InlineData("PokerStars Hand #5: Hold'em No Limit ($1/$2 USD) - 2024/01/15\nTable 'T' 6-max Seat #1 is the button\nSeat 1: A ($200 in chips)\nSeat 2: B ($200 in chips)\nA: posts small blind $1")]
        public void MalformedTextIsRejected(string text)
        {
            Assert.Throws<FormatException>(() => HandHistoryParser.Parse(text));
        }
    }
}
