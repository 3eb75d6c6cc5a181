/*
 * Turns PokerStars hand-history text into Hand objects by replaying each hand through a private
 * HandBuilder. The builder reads the header and table lines first, then seat lines up to the first
 * "*** " section. It then handles action lines, which update the pot, the current bet, the raise
 * count and the last aggressor for the current street. Finally it reads summary lines for shown
 * cards. Finish derives positions, money stats, last actions and opponents, then calls
 * HandAnalysis for made hands when cards are known, or for implicit strength from actions when
 * they are not. ParseAll splits a file at each "PokerStars " line and logs and skips any hand that
 * throws FormatException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace RennoRio.Business
{
    /// <summary>
    /// Turns PokerStars-style hand-history text into Hand objects.
    /// </summary>
    public static class HandHistoryParser
    {
        /// <summary>
        /// Captures the hand number and the rest of the line, which later gives the game type, the
        /// blinds and the tournament marker. Zoom and "Game #" headers also match.
        /// </summary>
        private static readonly Regex HeaderRegex = new Regex(@"^PokerStars (?:Zoom )?(?:Hand|Game) #(?<number>\d+):\s*(?<game>.*)$");
        /// <summary>
        /// Takes the first "(small/big" pair in the game text. \D*? skips currency signs, so
        /// "($0.05/$0.10 USD)" gives 0.05 and 0.10.
        /// </summary>
        private static readonly Regex BlindsRegex = new Regex(@"\(\D*?(?<sb>[\d.,]+)/\D*?(?<bb>[\d.,]+)");
        /// <summary>
        /// The "-max" part is optional. When it is missing, maxSeats stays 0 and Finish falls back
        /// to the count of seated players.
        /// </summary>
        private static readonly Regex TableRegex = new Regex(@"^Table '(?<name>.*)'\s+(?:(?<max>\d+)-max\s+)?.*?Seat #(?<button>\d+) is the button");
        /// <summary>
        /// "rest" is whatever follows the chip count, for example "is sitting out", which ReadSeat
        /// uses to skip the seat.
        /// </summary>
        private static readonly Regex SeatRegex = new Regex(@"^Seat (?<seat>\d+): (?<name>.+) \(\D*?(?<stack>[\d.,]+) in chips.*?\)(?<rest>.*)$");
        private static readonly Regex DealtRegex = new Regex(@"^Dealt to (?<name>.+?) \[(?<cards>[^\]]+)\]$");
        private static readonly Regex UncalledRegex = new Regex(@"^Uncalled bet \(\D*?(?<amount>[\d.,]+)\) returned to (?<name>.+)$");
        private static readonly Regex CollectedRegex = new Regex(@"^(?<name>.+) collected \D*?(?<amount>[\d.,]+) from");
        /// <summary>
        /// Skips any parenthesised tags before showed or mucked, for example "(button) (small
        /// blind)".
        /// </summary>
        private static readonly Regex SummaryCardsRegex = new Regex(@"^Seat \d+: (?<name>.+?) (?:\(.*?\) )*(?:showed|mucked) \[(?<cards>[^\]]+)\]");
        /// <summary>
        /// Multiline lets ^ match at the start of every line, so each header in a file gives one
        /// match.
        /// </summary>
        private static readonly Regex HandStartRegex = new Regex(@"^PokerStars ", RegexOptions.Multiline);
        private static readonly Regex BracketRegex = new Regex(@"\[(?<cards>[^\]]+)\]");

        /// <summary>
        /// One hand; its Text is the given text. Throws FormatException for text that is not a
        /// hand history.
        /// </summary>
        public static Hand Parse(string text)
        {
            // A null text throws the same exception type as a malformed one, so callers need only
            // one catch.
            if (text == null)
                throw new FormatException("no hand history");
            return new HandBuilder(text).Build();
        }

        /// <summary>
        /// Every hand in a hand-history file's text (hands are separated by blank lines); text
        /// that is not a whole hand is left out.
        /// </summary>
        public static List<Hand> ParseAll(string text)
        {
            List<Hand> hands = new List<Hand>();
            // A null text gives no matches, so the loop below never runs and the null is never
            // indexed.
            int[] starts = HandStartRegex.Matches(text ?? "").Cast<Match>().Select(m => m.Index).ToArray();
            for (int i = 0; i < starts.Length; i++)
            {
                // Each hand runs from its own header to the next header, and the last hand runs to
                // the end of the file. Trim then drops the blank separator lines.
                int end = i + 1 < starts.Length ? starts[i + 1] : text.Length;
                try
                {
                    hands.Add(Parse(text.Substring(starts[i], end - starts[i]).Trim()));
                }
                catch (FormatException ex)
                {
                    // Only FormatException is caught here; any other exception type reaches the
                    // caller.
                    Logger.WriteLog("hand history left out: " + ex.Message, false);
                }
            }
            return hands;
        }

        private static decimal Amount(string text)
        {
            // Everything except digits and dots is removed before parsing, so "$1,234.50" becomes
            // 1234.50 in any culture.
            return decimal.Parse(Regex.Replace(text, @"[^\d.]", ""), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A player's chips while the hand is replayed.
        /// </summary>
        private class Seat
        {
            public TablePlayer Player;
            public int Number;
            /// <summary>
            /// The chip count from the seat line, before the hand started.
            /// </summary>
            public decimal Stack;
            /// <summary>
            /// Chips put in on the current street, reset to 0 at each new street. It decides who
            /// still faces the current bet.
            /// </summary>
            public decimal Committed;
            /// <summary>
            /// Chips put in across the whole hand, including antes, minus any returned uncalled
            /// bet.
            /// </summary>
            public decimal Invested;
            public bool IsFolded;
            public bool IsAtShowdown;
            /// <summary>
            /// The last other player whose bet or raise this seat faced, as set by Face.
            /// </summary>
            public Seat Enemy;
        }

        /// <summary>
        /// Replays one hand history line by line into a Hand.
        /// </summary>
        private class HandBuilder
        {
            private readonly string text;
            private readonly Hand hand = new Hand();
            private readonly List<Seat> seats = new List<Seat>();
            private readonly List<Seat> showdownOrder = new List<Seat>();
            private bool isOmaha;
            private int buttonSeat;
            private int maxSeats;
            /// <summary>
            /// 0 is preflop, 1 the flop, 2 the turn and 3 the river. StartSection increments it.
            /// </summary>
            private int street;
            private decimal pot;
            /// <summary>
            /// The highest Committed of any seat on the current street.
            /// </summary>
            private decimal currentBet;
            /// <summary>
            /// The number of bets and raises on the current street. Blinds do not count, so a
            /// preflop call before any raise is recorded as a limp.
            /// </summary>
            private int raises;
            /// <summary>
            /// The last seat that bet or raised on this street. It is reset at each new street, so
            /// a call only gets an Enemy from a bet on the same street.
            /// </summary>
            private Seat aggressor;

            public HandBuilder(string text)
            {
                this.text = text;
            }

            public Hand Build()
            {
                string[] lines = text.Replace("\r", "").Split('\n').Select(l => l.Trim().TrimStart('\uFEFF')).Where(l => l.Length > 0).ToArray();
                Match header = lines.Length > 0 ? HeaderRegex.Match(lines[0]) : Match.Empty;
                Match table = lines.Length > 1 ? TableRegex.Match(lines[1]) : Match.Empty;
                if (!header.Success || !table.Success)
                    throw new FormatException("not a PokerStars hand history");
                ReadHeader(header, table);

                bool isSummary = false, isStarted = false;
                foreach (string line in lines.Skip(2))
                {
                    // Once any "*** " section begins, "Seat " lines are no longer read as seats.
                    // This keeps the summary's seat lines out of the seat list. isSummary stays
                    // true for the rest of the hand.
                    if (line.StartsWith("*** "))
                    {
                        isStarted = true;
                        isSummary = isSummary || line.StartsWith("*** SUMMARY ***");
                        StartSection(line);
                    }
                    else if (isSummary)
                        ReadSummaryLine(line);
                    else if (!isStarted && line.StartsWith("Seat "))
                        ReadSeat(line);
                    else
                        ReadLine(line);
                }
                // A hand without a summary section, or with fewer than two seated players, is
                // treated as cut off.
                if (!isSummary || seats.Count < 2)
                    throw new FormatException("hand history " + hand.HandNumber + " is incomplete");
                Finish();
                return hand;
            }

            private void ReadHeader(Match header, Match table)
            {
                string game = header.Groups["game"].Value;
                Match blinds = BlindsRegex.Match(game);
                // A header without blinds, or for a game other than hold'em or omaha, is rejected
                // here before any field of the hand is set.
                if (!blinds.Success || !(game.Contains("Hold'em") || game.Contains("Omaha")))
                    throw new FormatException("not a hold'em or omaha hand: " + game);
                isOmaha = game.Contains("Omaha");
                hand.Text = text;
                hand.HandNumber = long.Parse(header.Groups["number"].Value);
                hand.GameType = isOmaha ? GameTypes.Omaha : GameTypes.Holdem;
                hand.BigBlind = Amount(blinds.Groups["bb"].Value);
                hand.Table.Name = table.Groups["name"].Value;
                hand.Table.Site = Sites.PokerStars;
                hand.Table.TableType = game.Contains("Tournament #") ? TableTypes.Tournament : TableTypes.Cash;
                buttonSeat = int.Parse(table.Groups["button"].Value);
                maxSeats = table.Groups["max"].Success ? int.Parse(table.Groups["max"].Value) : 0;
                // Later code divides by the big blind, so a zero or negative value is rejected.
                if (hand.BigBlind <= 0)
                    throw new FormatException("no big blind in: " + game);
            }

            private void ReadSeat(string line)
            {
                Match m = SeatRegex.Match(line);
                if (!m.Success)
                    throw new FormatException("bad seat line: " + line);
                string rest = m.Groups["rest"].Value;
                // A sitting-out seat gets no TablePlayer. Action lines under that name then find
                // no actor and are ignored.
                if (rest.Contains("sitting out") || rest.Contains("out of hand"))
                    return;
                TablePlayer tp = new TablePlayer { Name = m.Groups["name"].Value };
                // A new Player object is built for each seat in each hand; nothing here looks
                // players up in the shared library.
                tp.Player = new Player { Name = tp.Name, Site = Sites.PokerStars };
                tp.CurrentHand = new PlayerHand { Hand = hand, TablePlayer = tp };
                seats.Add(new Seat { Player = tp, Number = int.Parse(m.Groups["seat"].Value), Stack = Amount(m.Groups["stack"].Value) });
                hand.PlayersByName[tp.Name] = tp;
            }

            private void StartSection(string line)
            {
                // A new street resets the per-street bet, the raise count, the aggressor and each
                // seat's Committed. Antes and blinds stay only in Invested and pot.
                if (line.StartsWith("*** FLOP ***") || line.StartsWith("*** TURN ***") || line.StartsWith("*** RIVER ***"))
                {
                    street++;
                    currentBet = 0;
                    raises = 0;
                    aggressor = null;
                    foreach (Seat s in seats)
                        s.Committed = 0;
                    // Every bracket group is joined, so a turn line "[Ah Kd 2c] [7s]" gives "Ah Kd
                    // 2c 7s", and each street's board is cumulative.
                    string board = string.Join(" ", BracketRegex.Matches(line).Cast<Match>().Select(m => m.Groups["cards"].Value));
                    int saw = seats.Count(s => !s.IsFolded);
                    List<decimal> left = seats.Where(s => !s.IsFolded).Select(s => s.Stack - s.Invested).OrderByDescending(x => x).ToList();
                    // Takes the second-largest stack still behind among players who have not
                    // folded. For example, 100, 60 and 40 left with a big blind of 2 gives 60 / 2
                    // = 30. With one player left, index 0 takes that player's stack.
                    decimal effectiveStack = left[Math.Min(1, left.Count - 1)] / hand.BigBlind;
                    if (street == 1)
                    {
                        hand.FlopBoard = board;
                        hand.PlayersSawFlop = saw;
                        hand.FlopEffectiveStack = effectiveStack;
                        foreach (Seat s in seats.Where(s => !s.IsFolded))
                            s.Player.CurrentHand.Stats.SawFlop = 1;
                    }
                    else if (street == 2)
                    {
                        hand.TurnBoard = board;
                        hand.PlayersSawTurn = saw;
                        hand.TurnEffectiveStack = effectiveStack;
                    }
                    else
                    {
                        hand.RiverBoard = board;
                        hand.PlayersSawRiver = saw;
                        hand.RiverEffectiveStack = effectiveStack;
                    }
                }
                else if (line.StartsWith("*** SHOW DOWN ***"))
                {
                    // Every seat that has not folded when the showdown section starts counts as
                    // having reached showdown.
                    foreach (Seat s in seats.Where(s => !s.IsFolded))
                        s.IsAtShowdown = true;
                }
            }

            private void ReadSummaryLine(string line)
            {
                Match m = SummaryCardsRegex.Match(line);
                Seat seat = m.Success ? seats.FirstOrDefault(s => s.Player.Name == m.Groups["name"].Value) : null;
                // Cards already known from a dealt, shows or mucks line are kept; the summary only
                // fills gaps.
                if (seat != null && seat.Player.MyHoleCards == null)
                    seat.Player.MyHoleCards = m.Groups["cards"].Value;
            }

            private void ReadLine(string line)
            {
                Match m = DealtRegex.Match(line);
                // Each dealt line that names a seated player marks that player as hero and records
                // the cards.
                if (m.Success && hand.PlayersByName.ContainsKey(m.Groups["name"].Value))
                {
                    TablePlayer hero = hand.PlayersByName[m.Groups["name"].Value];
                    hero.IsHero = true;
                    hero.MyHoleCards = m.Groups["cards"].Value;
                    return;
                }
                m = UncalledRegex.Match(line);
                if (m.Success)
                {
                    Seat seat = SeatOf(m.Groups["name"].Value);
                    decimal amount = Amount(m.Groups["amount"].Value);
                    // The returned part of a bet is taken back from the seat's totals and from the
                    // pot. SeatOf throws FormatException for a name with no seat.
                    seat.Invested -= amount;
                    seat.Committed -= amount;
                    pot -= amount;
                    return;
                }
                m = CollectedRegex.Match(line);
                if (m.Success && hand.PlayersByName.ContainsKey(m.Groups["name"].Value))
                {
                    hand.PlayersByName[m.Groups["name"].Value].CurrentHand.Stats.AmountWon += Amount(m.Groups["amount"].Value);
                    return;
                }
                // When several player names followed by ": " begin the line, the longest one wins.
                // This stops a short name that prefixes a longer name from taking that player's
                // actions. Lines with no known actor, such as chat, are ignored.
                Seat actor = seats.Where(s => line.StartsWith(s.Player.Name + ": ")).OrderByDescending(s => s.Player.Name.Length).FirstOrDefault();
                if (actor != null)
                    ReadAction(actor, line.Substring(actor.Player.Name.Length + 2));
            }

            private Seat SeatOf(string name)
            {
                Seat seat = seats.FirstOrDefault(s => s.Player.Name == name);
                if (seat == null)
                    throw new FormatException("unknown player: " + name);
                return seat;
            }

            private void ReadAction(Seat seat, string verb)
            {
                string[] words = verb.Split(' ');
                bool isAllIn = verb.EndsWith("and is all-in");
                if (verb.StartsWith("posts the ante"))
                {
                    // For "posts the ante 5", words[3] is the amount. The ante goes into Invested
                    // and the pot but not into Committed, so it does not raise the bet to call.
                    decimal ante = Amount(words[3]);
                    seat.Invested += ante;
                    pot += ante;
                }
                else if (verb.StartsWith("posts small & big blinds"))
                    Put(seat, Amount(words[5]), hand.BigBlind, TableActions.None, PreflopActions.Blind, PostflopActions.None);
                else if (verb.StartsWith("posts small blind"))
                    Put(seat, Amount(words[3]), 0, TableActions.None, PreflopActions.Blind, PostflopActions.None);
                else if (verb.StartsWith("posts big blind"))
                    Put(seat, Amount(words[3]), 0, TableActions.None, PreflopActions.RaiseBigBlindAction, PostflopActions.None);
                else if (verb.StartsWith("folds"))
                {
                    // Face runs before the fold is recorded, so a folding player still gets the
                    // aggressor as Enemy. IsFolded is set only after Put, so the folding seat
                    // still counts when IsInPosition is worked out for its own fold.
                    Face(seat);
                    Put(seat, 0, 0, TableActions.Fold, PreflopActions.Fold, PostflopActions.CheckPassOrNoActionFromBet);
                    seat.IsFolded = true;
                }
                else if (verb.StartsWith("checks"))
                    Put(seat, 0, 0, TableActions.Check, PreflopActions.Check, PostflopActions.CheckPassOrNoActionFromBet);
                else if (verb.StartsWith("calls"))
                {
                    Face(seat);
                    // For "calls 4", words[1] is the added amount. Preflop it is a Limp while no
                    // one has raised; otherwise it is a Call.
                    Put(seat, Amount(words[1]), 0, TableActions.Call, raises == 0 ? PreflopActions.Limp : PreflopActions.Call, PostflopActions.Call);
                }
                else if (verb.StartsWith("bets") || verb.StartsWith("raises"))
                {
                    // "bets 6" names the added chips, so the total becomes Committed + 6. "raises
                    // 4 to 10" names the total in words[3]. Face runs before the aggressor
                    // changes, so the raiser's Enemy is the previous aggressor.
                    decimal to = verb.StartsWith("bets") ? seat.Committed + Amount(words[1]) : Amount(words[3]);
                    Face(seat);
                    raises++;
                    PreflopActions[] levels = { PreflopActions.Raise, PreflopActions.Raise2, PreflopActions.Raise3, PreflopActions.Raise4 };
                    PostflopActions[] bets = { PostflopActions.Bet1, PostflopActions.Bet2, PostflopActions.Bet3, PostflopActions.Bet4, PostflopActions.Bet5 };
                    // Preflop the raise levels cap at Raise4 and postflop at Bet5, and an all-in
                    // overrides the preflop level with Push. On the flop and later, the first
                    // aggression of a street is a Bet and later ones are Raises.
                    Put(seat, to - seat.Committed, to, street > 0 && raises == 1 ? TableActions.Bet : TableActions.Raise,
                        isAllIn ? PreflopActions.Push : levels[Math.Min(raises, 4) - 1], bets[Math.Min(raises, 5) - 1]);
                    aggressor = seat;
                }
                else if (verb.StartsWith("shows") || verb.StartsWith("mucks"))
                {
                    Match cards = BracketRegex.Match(verb);
                    if (cards.Success)
                        seat.Player.MyHoleCards = cards.Groups["cards"].Value;
                    // Removing before adding moves a seat that shows twice to the end, so the list
                    // ends with the most recent show or muck.
                    showdownOrder.Remove(seat);
                    showdownOrder.Add(seat);
                }
            }

            /// <summary>
            /// The player faces the last bet or raise of another player.
            /// </summary>
            private void Face(Seat seat)
            {
                // Only a seat that is behind the current bet gets an Enemy, and only from another
                // player. Facing only the blinds preflop sets nothing, because the aggressor is
                // still null.
                if (aggressor != null && aggressor != seat && currentBet > seat.Committed)
                    seat.Enemy = aggressor;
            }

            /// <summary>
            /// Records an action that puts chips in (a raise's amount is the total it raises to).
            /// </summary>
            private void Put(Seat seat, decimal chips, decimal raiseTo, TableActions reaction, PreflopActions preflop, PostflopActions postflop)
            {
                decimal potBefore = pot;
                decimal betBefore = currentBet;
                // For bets and raises the recorded amount is the total raised to; for calls,
                // checks and folds it is the chips added.
                decimal amount = raiseTo > 0 && reaction != TableActions.None ? raiseTo : chips;
                // Only the combined small-and-big-blind post takes this path: all chips count as
                // invested, but Committed rises by the big blind only.
                if (preflop == PreflopActions.Blind && raiseTo > 0)
                {
                    amount = chips;
                    seat.Committed += raiseTo;
                }
                else
                    seat.Committed += chips;
                seat.Invested += chips;
                pot += chips;
                // Because of this, any later raise-to total is compared with the largest
                // commitment on the street.
                currentBet = Math.Max(currentBet, seat.Committed);
                decimal ratio = potBefore > 0 ? amount / potBefore : 0;
                PlayerHand ph = seat.Player.CurrentHand;
                if (street == 0)
                {
                    // Preflop effective stack is the smaller of this seat's starting stack and the
                    // largest starting stack among other unfolded seats, in big blinds. For
                    // example, 50 against 200 and 80 with a big blind of 1 gives 50.
                    decimal others = seats.Where(s => s != seat && !s.IsFolded).Select(s => s.Stack).DefaultIfEmpty(0).Max();
                    ph.PreFlopActions.Add(new PreflopAction
                    {
                        MyAction = preflop, MyReaction = reaction, Amount = amount, PotSize = potBefore, PotRatio = ratio,
                        LastBetAmount = betBefore, EffectiveStack = Math.Min(seat.Stack, others) / hand.BigBlind
                    });
                    return;
                }
                List<PostflopAction> actions = street == 1 ? ph.FlopActions : street == 2 ? ph.TurnActions : ph.RiverActions;
                actions.Add(new PostflopAction
                {
                    MyAction = postflop, MyReaction = reaction, Amount = amount, PotSize = potBefore, PotRatio = ratio,
                    IsInPosition = seats.Where(s => !s.IsFolded).OrderBy(ActingOrder).Last() == seat
                });
            }

            /// <summary>
            /// Postflop acting order: the seat after the button first, the button last.
            /// </summary>
            private int ActingOrder(Seat seat)
            {
                // The + 100 keeps seats below the button non-negative. With the button in seat 4,
                // seat 5 gives 0, seat 1 gives 96 and the button itself gives 99, so it sorts
                // last.
                return (seat.Number - buttonSeat - 1 + 100) % 100;
            }

            private void Finish()
            {
                List<Seat> order = seats.OrderBy(ActingOrder).ToList();
                int n = order.Count;
                hand.PlayersDealtCount = n;
                hand.AverageStackInBigBlinds = seats.Average(s => s.Stack) / hand.BigBlind;
                int size = maxSeats > 0 ? maxSeats : n;
                // Uses the table's "-max" count when present, otherwise the number seated: 2 or
                // fewer is HeadsUp, 3 to 6 is SixMax and more is FullRing.
                hand.GameSize = size <= 2 ? GameSizes.HeadsUp : size <= 6 ? GameSizes.SixMax : GameSizes.FullRing;
                // ParseCards returns an empty array for a street never reached, so Texture,
                // Classify and Strength return None or 0 for that street.
                int[] flop = HandAnalysis.ParseCards(hand.FlopBoard), turn = HandAnalysis.ParseCards(hand.TurnBoard), river = HandAnalysis.ParseCards(hand.RiverBoard);
                hand.BoardTexture.FlopFlushDraw = HandAnalysis.Texture(flop);
                hand.BoardTexture.TurnFlushDraw = HandAnalysis.Texture(turn);
                hand.BoardTexture.RiverFlushDraw = HandAnalysis.Texture(river);

                for (int i = 0; i < n; i++)
                {
                    Seat seat = order[i];
                    PlayerHand ph = seat.Player.CurrentHand;
                    // order runs from the first seat after the button to the button, so the
                    // button's distance is 0.
                    ph.DistanceFromButton = n - 1 - i;
                    // With six players, indexes 0 to 5 become SmallBlind, BigBlind, UnderTheGun,
                    // MiddlePosition, Cutoff and Button. Heads-up, the non-button seat at index 0
                    // becomes BigBlind.
                    ph.ExactPosition = Position(ph.DistanceFromButton, i, n);
                    ph.StackClassification = Hand.GetStackSizeGeneralization(seat.Stack / hand.BigBlind);
                    ph.Stats.ShowedDown = seat.IsAtShowdown ? 1 : 0;
                    ph.Stats.AmountLost = seat.Invested;
                    ph.Stats.NetAmount = ph.Stats.AmountWon - ph.Stats.AmountLost;
                    ph.MyLastPreFlopAction = ph.PreFlopActions.Count > 0 ? ph.PreFlopActions.Last().MyAction : PreflopActions.None;
                    ph.MyLastFlopAction = LastAction(ph.FlopActions);
                    ph.MyLastTurnAction = LastAction(ph.TurnActions);
                    ph.MyLastRiverAction = LastAction(ph.RiverActions);
                    Seat enemy = seat.Enemy;
                    if (enemy == null && seat.IsAtShowdown)
                        enemy = showdownOrder.LastOrDefault(s => s != seat && s.IsAtShowdown) ?? seats.FirstOrDefault(s => s != seat && s.IsAtShowdown);
                    ph.EnemyPlayer = enemy == null ? null : enemy.Player;
                    Analyse(ph, flop, turn, river);
                }
            }

            private static ExactPositions Position(int distance, int index, int n)
            {
                if (distance == 0)
                    return ExactPositions.Button;
                if (index == 0 && n > 2)
                    return ExactPositions.SmallBlind;
                if (index <= 1)
                    return ExactPositions.BigBlind;
                if (distance == 1)
                    return ExactPositions.Cutoff;
                return index == 2 ? ExactPositions.UnderTheGun : ExactPositions.MiddlePosition;
            }

            private static PostflopActions LastAction(List<PostflopAction> actions)
            {
                // A street where the player took no action counts as CheckPassOrNoActionFromBet.
                return actions.Count > 0 ? actions.Last().MyAction : PostflopActions.CheckPassOrNoActionFromBet;
            }

            /// <summary>
            /// Made hands, strength and draws from known cards; the implicit strength or weakness
            /// of each street's actions when the cards stay unknown.
            /// </summary>
            private void Analyse(PlayerHand ph, int[] flop, int[] turn, int[] river)
            {
                int[] hole = HandAnalysis.ParseCards(ph.TablePlayer.MyHoleCards);
                if (hole.Length > 0)
                {
                    // StartingHand covers only two cards, so omaha hands keep Unknown here while
                    // the other fields below are still computed.
                    ph.HoleCards = isOmaha ? HoleCardsValue.Unknown : HandAnalysis.StartingHand(hole);
                    ph.PreflopHandStrength = HandAnalysis.PreflopStrength(hole);
                    ph.FlopHandClassification = HandAnalysis.Classify(hole, flop, isOmaha);
                    ph.TurnHandClassification = HandAnalysis.Classify(hole, turn, isOmaha);
                    ph.RiverHandClassification = HandAnalysis.Classify(hole, river, isOmaha);
                    ph.FlopHandStrength = HandAnalysis.Strength(hole, flop, isOmaha);
                    ph.TurnHandStrength = HandAnalysis.Strength(hole, turn, isOmaha);
                    ph.RiverHandStrength = HandAnalysis.Strength(hole, river, isOmaha);
                    ph.FlopStraightOuts = HandAnalysis.StraightOuts(hole, flop, isOmaha);
                    ph.TurnStraightOuts = HandAnalysis.StraightOuts(hole, turn, isOmaha);
                    // Returning here leaves all the implicit flags false for players whose cards
                    // are known.
                    return;
                }
                ph.IsFlopImplicitStrength = IsStrong(ph.FlopActions);
                ph.IsFlopImplicitWeakness = IsWeak(ph.FlopActions);
                ph.IsTurnImplicitStrength = IsStrong(ph.TurnActions);
                ph.IsTurnImplicitWeakness = IsWeak(ph.TurnActions);
                ph.IsRiverImplicitStrength = IsStrong(ph.RiverActions);
                ph.IsRiverImplicitWeakness = IsWeak(ph.RiverActions);
            }

            private static bool IsStrong(List<PostflopAction> actions)
            {
                return actions.Any(a => a.MyReaction == TableActions.Bet || a.MyReaction == TableActions.Raise);
            }

            private static bool IsWeak(List<PostflopAction> actions)
            {
                // A street counts as weak only when the player acted and every action was a check
                // or a fold. A calling line is neither strong nor weak.
                return actions.Count > 0 && actions.All(a => a.MyReaction == TableActions.Check || a.MyReaction == TableActions.Fold);
            }
        }
    }
}
