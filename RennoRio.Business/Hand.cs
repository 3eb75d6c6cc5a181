/*
 * Defines the data model for one parsed hand. A Hand holds its table, the board text for each
 * street and its players keyed by name. Each TablePlayer links to a PlayerHand that carries
 * per-street action lists, stats and analysis results. The constructors create the nested objects
 * and lists, so readers never meet a null collection. Static helpers sort stacks into three size
 * bands and turn game sizes into short labels. Cards wraps the integer card encoding used by
 * HandAnalysis.
 */
using System;
using System.Collections.Generic;

namespace RennoRio.Business
{
    /// <summary>
    /// One hand of poker as its hand history tells it.
    /// </summary>
    public class Hand
    {
        public int ID { get; set; }
        public long HandNumber { get; set; }
        public string Text { get; set; }
        public GameTypes GameType { get; set; }
        public GameSizes GameSize { get; set; }
        public Table Table { get; set; }
        public decimal BigBlind { get; set; }
        public int PlayersDealtCount { get; set; }
        public decimal AverageStackInBigBlinds { get; set; }
        /// <summary>
        /// Each street's board text holds every card dealt so far, so TurnBoard repeats the flop. A
        /// street that was never reached leaves null here.
        /// </summary>
        public string FlopBoard { get; set; }
        public string TurnBoard { get; set; }
        public string RiverBoard { get; set; }
        /// <summary>
        /// The parser fills this under the name from each seat line. A repeated name replaces the
        /// earlier entry.
        /// </summary>
        public Dictionary<string, TablePlayer> PlayersByName { get; set; }
        public BoardTexture BoardTexture { get; set; }
        public int PlayersSawFlop { get; set; }
        public int PlayersSawTurn { get; set; }
        public int PlayersSawRiver { get; set; }
        /// <summary>
        /// Measured in big blinds: the second-largest stack still behind among the players left
        /// when the street starts.
        /// </summary>
        public decimal FlopEffectiveStack { get; set; }
        public decimal TurnEffectiveStack { get; set; }
        public decimal RiverEffectiveStack { get; set; }

        public Hand()
        {
            Table = new Table();
            PlayersByName = new Dictionary<string, TablePlayer>();
            BoardTexture = new BoardTexture();
        }

        /// <summary>
        /// Short below 25 big blinds, Medium below 75, Deep from 75; Unknown for no stack.
        /// </summary>
        public static StackSizes GetStackSizeGeneralization(decimal stackInBigBlinds)
        {
            if (stackInBigBlinds <= 0)
                return StackSizes.Unknown;
            // Bands: 24.9 gives Short, 25 gives Medium, 74.99 gives Medium and 75 gives Deep. A
            // value of zero or less means no stack is known.
            if (stackInBigBlinds < 25)
                return StackSizes.Short;
            return stackInBigBlinds < 75 ? StackSizes.Medium : StackSizes.Deep;
        }

        public static string GetStackDescription(StackSizes stackSize)
        {
            // These labels match the bounds used by GetStackSizeGeneralization. Unknown, and any
            // value not listed, falls to "? BB".
            switch (stackSize)
            {
                case StackSizes.Short:
                    return "<25 BB";
                case StackSizes.Medium:
                    return "25-75 BB";
                case StackSizes.Deep:
                    return "75+ BB";
                default:
                    return "? BB";
            }
        }

        /// <summary>
        /// A game size, by name or number as the notes table keeps it, in a few words.
        /// </summary>
        public static string MediumSizeDescription(string gameSize)
        {
            GameSizes size;
            // Enum.TryParse accepts a member name ("SixMax") or a number string. An undefined
            // number such as "99" still parses and ends at "Player Range". Text that is neither is
            // returned unchanged.
            if (!Enum.TryParse(gameSize, out size))
                return gameSize;
            switch (size)
            {
                case GameSizes.HeadsUp:
                    return "Heads Up";
                case GameSizes.SixMax:
                // NoLimit shares the "6 Max" label with SixMax.
                case GameSizes.NoLimit:
                    return "6 Max";
                case GameSizes.FullRing:
                    return "Full Ring";
                case GameSizes.MultiTable:
                    return "Any Size";
                default:
                    return "Player Range";
            }
        }
    }

    /// <summary>
    /// The table a hand was played at.
    /// </summary>
    public class Table
    {
        public string Name { get; set; }
        public TableTypes TableType { get; set; }
        public Sites Site { get; set; }
    }

    /// <summary>
    /// The suit texture of the board on each street.
    /// </summary>
    public class BoardTexture
    {
        public FlushDraws FlopFlushDraw { get; set; }
        public FlushDraws TurnFlushDraw { get; set; }
        public FlushDraws RiverFlushDraw { get; set; }
    }

    /// <summary>
    /// A player seated in a hand.
    /// </summary>
    public class TablePlayer
    {
        public string Name { get; set; }
        public Player Player { get; set; }
        public PlayerHand CurrentHand { get; set; }
        public bool IsHero { get; set; }
        /// <summary>
        /// This is the raw card text as the history writes it. It stays null until a dealt, shows,
        /// mucks or summary line reveals the cards.
        /// </summary>
        public string MyHoleCards { get; set; }
    }

    /// <summary>
    /// What one player did and held in a hand.
    /// </summary>
    public class PlayerHand
    {
        /// <summary>
        /// Hand and TablePlayer point back up the object graph, so a Hand, its TablePlayers and
        /// their PlayerHands all reference one another.
        /// </summary>
        public Hand Hand { get; set; }
        public TablePlayer TablePlayer { get; set; }
        public HoleCardsValue HoleCards { get; set; }
        /// <summary>
        /// The last bettor or raiser this player faced, or a showdown opponent. Null when neither
        /// exists.
        /// </summary>
        public TablePlayer EnemyPlayer { get; set; }
        public List<PreflopAction> PreFlopActions { get; set; }
        public List<PostflopAction> FlopActions { get; set; }
        public List<PostflopAction> TurnActions { get; set; }
        public List<PostflopAction> RiverActions { get; set; }
        public HandStats Stats { get; set; }
        public ExactPositions ExactPosition { get; set; }
        /// <summary>
        /// 0 for the button; it counts up toward the first seat to act after the button.
        /// </summary>
        public int DistanceFromButton { get; set; }
        public StackSizes StackClassification { get; set; }
        public PreflopActions MyLastPreFlopAction { get; set; }
        public PostflopActions MyLastFlopAction { get; set; }
        public PostflopActions MyLastTurnAction { get; set; }
        public PostflopActions MyLastRiverAction { get; set; }
        public HandClassifications FlopHandClassification { get; set; }
        public HandClassifications TurnHandClassification { get; set; }
        public HandClassifications RiverHandClassification { get; set; }
        public int FlopStraightOuts { get; set; }
        public int TurnStraightOuts { get; set; }
        public decimal PreflopHandStrength { get; set; }
        public decimal FlopHandStrength { get; set; }
        public decimal TurnHandStrength { get; set; }
        public decimal RiverHandStrength { get; set; }
        public bool IsFlopImplicitStrength { get; set; }
        public bool IsFlopImplicitWeakness { get; set; }
        public bool IsTurnImplicitStrength { get; set; }
        public bool IsTurnImplicitWeakness { get; set; }
        public bool IsRiverImplicitStrength { get; set; }
        public bool IsRiverImplicitWeakness { get; set; }

        /// <summary>
        /// Every list exists even for a player who never acts, so callers can read Count without a
        /// null check.
        /// </summary>
        public PlayerHand()
        {
            PreFlopActions = new List<PreflopAction>();
            FlopActions = new List<PostflopAction>();
            TurnActions = new List<PostflopAction>();
            RiverActions = new List<PostflopAction>();
            Stats = new HandStats();
        }
    }

    public class HandStats
    {
        public int SawFlop { get; set; }
        public int ShowedDown { get; set; }
        /// <summary>
        /// The parser adds up every "collected" line here, so a main pot and a side pot are summed.
        /// </summary>
        public decimal AmountWon { get; set; }
        /// <summary>
        /// This is all the player put in during the hand, antes included, minus any uncalled bet
        /// returned. NetAmount is AmountWon minus this.
        /// </summary>
        public decimal AmountLost { get; set; }
        public decimal NetAmount { get; set; }
    }

    public class PreflopAction
    {
        public PreflopActions MyAction { get; set; }
        public TableActions MyReaction { get; set; }
        public decimal Amount { get; set; }
        public decimal PotSize { get; set; }
        /// <summary>
        /// The amount divided by the pot before the action. For example, a raise to 30 into a pot
        /// of 10 gives 3. The ratio is 0 when the pot was empty.
        /// </summary>
        public decimal PotRatio { get; set; }
        /// <summary>
        /// The highest amount committed on the street just before this action.
        /// </summary>
        public decimal LastBetAmount { get; set; }
        public decimal EffectiveStack { get; set; }
    }

    public class PostflopAction
    {
        public PostflopActions MyAction { get; set; }
        public TableActions MyReaction { get; set; }
        public decimal Amount { get; set; }
        public decimal PotSize { get; set; }
        public decimal PotRatio { get; set; }
        public bool IsInPosition { get; set; }
    }

    /// <summary>
    /// Hole cards as a hand history writes them, e.g. "Ah Kd Qs Jc".
    /// </summary>
    public class Cards
    {
        /// <summary>
        /// Each card is stored as rank * 4 + suit. A null or empty string gives an empty array.
        /// </summary>
        private readonly int[] cards;

        /// <summary>
        /// Throws FormatException when any space-separated token is not a two-character rank and
        /// suit.
        /// </summary>
        public Cards(string cards)
        {
            this.cards = HandAnalysis.ParseCards(cards);
        }

        /// <summary>
        /// Ranks high to low and a suit mark (ds, ss or r), e.g. "AKQJds".
        /// </summary>
        public string ToShortString()
        {
            // For example, "As Kd Qs Jd" gives "AKQJds", because two suits appear twice each.
            return HandAnalysis.ShortString(cards);
        }
    }
}
