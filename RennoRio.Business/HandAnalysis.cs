using System;
using System.Collections.Generic;
using System.Linq;

namespace RennoRio.Business
{
    /// <summary>
    /// Card arithmetic behind a hand's analysis: made hands, their strength, straight draws,
    /// board suits and starting-hand values. A card is rank * 4 + suit (ranks 2..A as 0..12).
    /// </summary>
    internal static class HandAnalysis
    {
        private const string Ranks = "23456789TJQKA";
        private const string Suits = "cdhs";
        private const long CategoryUnit = 13L * 13 * 13 * 13 * 13;

        public static int[] ParseCards(string text)
        {
            if (string.IsNullOrEmpty(text))
                return new int[0];
            return text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(ParseCard).ToArray();
        }

        private static int ParseCard(string card)
        {
            int rank = card.Length == 2 ? Ranks.IndexOf(char.ToUpperInvariant(card[0])) : -1;
            int suit = card.Length == 2 ? Suits.IndexOf(char.ToLowerInvariant(card[1])) : -1;
            if (rank < 0 || suit < 0)
                throw new FormatException("not a card: " + card);
            return rank * 4 + suit;
        }

        public static char RankChar(int card)
        {
            return Ranks[card / 4];
        }

        /// <summary>
        /// The hold'em starting hand of two cards, e.g. AKs.
        /// </summary>
        public static HoleCardsValue StartingHand(int[] hole)
        {
            if (hole.Length != 2)
                return HoleCardsValue.Unknown;
            int high = Math.Max(hole[0], hole[1]), low = Math.Min(hole[0], hole[1]);
            string name = "_" + RankChar(high) + RankChar(low);
            if (high / 4 != low / 4)
                name += high % 4 == low % 4 ? "s" : "o";
            return (HoleCardsValue)Enum.Parse(typeof(HoleCardsValue), name);
        }

        /// <summary>
        /// 1 (weakest) to 169 (aces); an omaha hand gets the average of its two-card hands.
        /// </summary>
        public static decimal PreflopStrength(int[] hole)
        {
            List<int[]> pairs = Combinations(hole, 2).ToList();
            if (hole.Length < 2)
                return 0;
            return Math.Round(pairs.Average(p => 170m - (int)StartingHand(p)), 2);
        }

        /// <summary>
        /// The score of the best five-card hand (omaha: two hole cards and three from the board)
        /// and the hole cards it uses.
        /// </summary>
        public static long Best(int[] hole, int[] board, bool isOmaha, out int[] usedHole)
        {
            long best = -1;
            usedHole = new int[0];
            IEnumerable<int[]> hands = isOmaha
                ? Combinations(hole, 2).SelectMany(h => Combinations(board, 3).Select(b => h.Concat(b).ToArray()))
                : Combinations(hole.Concat(board).ToArray(), 5);
            foreach (int[] five in hands)
            {
                long score = Score(five);
                if (score > best)
                {
                    best = score;
                    usedHole = five.Where(hole.Contains).ToArray();
                }
            }
            return best;
        }

        public static HandClassifications Classify(int[] hole, int[] board, bool isOmaha)
        {
            if (hole.Length < 2 || board.Length < 3)
                return HandClassifications.None;
            int[] used;
            long score = Best(hole, board, isOmaha, out used);
            int top = TopRank(score);
            int holeHits = used.Count(c => c / 4 == top);
            switch (score / CategoryUnit)
            {
                case 0: return HandClassifications.HighCard;
                case 1:
                    int highest = board.Max() / 4, lowest = board.Min() / 4;
                    if (holeHits == 2)
                        return top > highest ? HandClassifications.OverPair : top < lowest ? HandClassifications.UnderPair : HandClassifications.MiddlePair;
                    if (holeHits == 1)
                        return top == highest ? HandClassifications.TopPair : top == lowest ? HandClassifications.BottomPair : HandClassifications.MiddlePair;
                    return HandClassifications.Pair;
                case 2: return HandClassifications.TwoPair;
                case 3: return holeHits == 2 ? HandClassifications.Set : holeHits == 1 ? HandClassifications.Trips : HandClassifications.ThreeOfAKind;
                case 4: return HandClassifications.Straight;
                case 5: return HandClassifications.Flush;
                case 6: return HandClassifications.FullHouse;
                case 7: return HandClassifications.FourOfAKind;
                default: return HandClassifications.StraightFlush;
            }
        }

        /// <summary>
        /// 10 (high card) to under 100 (straight flush): ten per hand category plus the ranks
        /// that decide within it.
        /// </summary>
        public static decimal Strength(int[] hole, int[] board, bool isOmaha)
        {
            if (hole.Length < 2 || board.Length < 3)
                return 0;
            int[] used;
            long score = Best(hole, board, isOmaha, out used);
            long ranks = score % CategoryUnit / (13 * 13 * 13);
            return Math.Round((score / CategoryUnit + 1) * 10 + ranks * 10m / 169, 2);
        }

        /// <summary>
        /// Unseen cards that would give a straight to a hand that has none yet.
        /// </summary>
        public static int StraightOuts(int[] hole, int[] board, bool isOmaha)
        {
            if (hole.Length < 2 || board.Length < 3 || board.Length > 4)
                return 0;
            int[] used;
            if (Best(hole, board, isOmaha, out used) / CategoryUnit >= 4)
                return 0;
            int outs = 0;
            for (int rank = 0; rank < 13; rank++)
            {
                int left = 4 - hole.Concat(board).Count(c => c / 4 == rank);
                int[] next = board.Concat(new[] { rank * 4 }).ToArray();
                bool isStraight = isOmaha
                    ? Combinations(hole, 2).Any(h => Combinations(next, 3).Any(b => StraightTop(h.Concat(b)) >= 0))
                    : StraightTop(hole.Concat(next)) >= 0;
                if (left > 0 && isStraight)
                    outs += left;
            }
            return outs;
        }

        /// <summary>
        /// The suits of a street's board: FlushDrawHigh rainbow, FlushDrawRed one suit twice,
        /// FlushCompass two suits twice, FlushDrawWhite all one suit, FlushDrawLow three of a suit,
        /// FlushDrawBloss three of a suit made by the river card, FlushDrawMade four of a suit.
        /// </summary>
        public static FlushDraws Texture(int[] board)
        {
            if (board.Length < 3)
                return FlushDraws.None;
            int[] counts = board.GroupBy(c => c % 4).Select(g => g.Count()).OrderByDescending(n => n).ToArray();
            if (counts[0] == board.Length)
                return FlushDraws.FlushDrawWhite;
            if (counts[0] == 1)
                return FlushDraws.FlushDrawHigh;
            if (counts[0] == 2)
                return counts[1] == 2 ? FlushDraws.FlushCompass : FlushDraws.FlushDrawRed;
            if (counts[0] == 3)
            {
                int last = board[board.Length - 1] % 4;
                bool isNew = board.Length == 5 && board.Count(c => c % 4 == last) == 3;
                return isNew ? FlushDraws.FlushDrawBloss : FlushDraws.FlushDrawLow;
            }
            return FlushDraws.FlushDrawMade;
        }

        /// <summary>
        /// Ranks sorted high to low with a suit mark: ds two suits twice, ss one suit at least
        /// twice, r rainbow; e.g. "AKQJds".
        /// </summary>
        public static string ShortString(int[] cards)
        {
            string ranks = new string(cards.OrderByDescending(c => c).Select(RankChar).ToArray());
            int[] counts = cards.GroupBy(c => c % 4).Select(g => g.Count()).OrderByDescending(n => n).ToArray();
            if (counts.Length > 1 && counts[1] >= 2)
                return ranks + "ds";
            return ranks + (counts.Length > 0 && counts[0] >= 2 ? "ss" : "r");
        }

        private static int TopRank(long score)
        {
            return (int)(score % CategoryUnit / (13 * 13 * 13 * 13));
        }

        private static long Score(int[] five)
        {
            int[] counts = new int[13];
            foreach (int card in five)
                counts[card / 4]++;
            bool isFlush = five.All(c => c % 4 == five[0] % 4);
            int straight = StraightTop(five);
            List<int> order = Enumerable.Range(0, 13).Where(r => counts[r] > 0)
                .OrderByDescending(r => counts[r]).ThenByDescending(r => r).ToList();
            int first = counts[order[0]], second = order.Count > 1 ? counts[order[1]] : 0;
            int category;
            if (straight >= 0 && isFlush) category = 8;
            else if (first == 4) category = 7;
            else if (first == 3 && second == 2) category = 6;
            else if (isFlush) category = 5;
            else if (straight >= 0) category = 4;
            else if (first == 3) category = 3;
            else if (first == 2 && second == 2) category = 2;
            else if (first == 2) category = 1;
            else category = 0;
            if (straight >= 0)
                order = new List<int> { straight };
            long score = category;
            for (int i = 0; i < 5; i++)
                score = score * 13 + (i < order.Count ? order[i] : 0);
            return score;
        }

        /// <summary>
        /// The top rank of a five-card straight among the cards, or -1 (the wheel tops at 5).
        /// </summary>
        private static int StraightTop(IEnumerable<int> cards)
        {
            HashSet<int> ranks = new HashSet<int>(cards.Select(c => c / 4));
            for (int top = 12; top >= 4; top--)
            {
                if (Enumerable.Range(top - 4, 5).All(ranks.Contains))
                    return top;
            }
            return ranks.Contains(12) && Enumerable.Range(0, 4).All(ranks.Contains) ? 3 : -1;
        }

        private static IEnumerable<int[]> Combinations(int[] items, int k)
        {
            if (k == 0)
            {
                yield return new int[0];
                yield break;
            }
            for (int i = 0; i <= items.Length - k; i++)
            {
                foreach (int[] rest in Combinations(items.Skip(i + 1).ToArray(), k - 1))
                    yield return new[] { items[i] }.Concat(rest).ToArray();
            }
        }
    }
}
