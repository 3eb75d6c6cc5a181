namespace RennoRio.Business
{
    public enum ApplicationMode { embedded, standAlone, Basic, PreflopCharts }

    public enum Sites { None, PokerStars, FullTilt, Party, OnGame }

    public enum GameTypes { Holdem, Omaha }

    /// <summary>
    /// MultiTable stands for any number of players; ThirteenPlayer marks a note whose size is
    /// given by its player partition range.
    /// </summary>
    public enum GameSizes { HeadsUp, SixMax, FullRing, MultiTable, NoLimit, ThirteenPlayer }

    public enum TableTypes { Cash, Tournament }

    public enum ReadDescriptionStates { Original, New, NewUnchecked, Unchecked, Modified, Inactive, NotUsed, inProgress }

    public enum PreflopActions { None, Blind, Fold, Check, Call, Limp, Raise, RaiseBigBlindAction, Raise2, Raise3, Raise4, Bet, Push, CBet, MinBet }

    public enum PostflopActions { None, Fold, Check, CheckPassOrNoActionFromBet, Call, Bet1, Bet2, Bet3, Bet4, Bet5 }

    public enum TableActions { None, Fold, Check, Call, Bet, Raise }

    /// <summary>
    /// A player's made hand on a street. Pair and ThreeOfAKind are pairs and trips lying on the
    /// board alone; the other pair and trips names tell how the hole cards make them.
    /// </summary>
    public enum HandClassifications { None, HighCard, Pair, TwoPair, ThreeOfAKind, Straight, Flush, FullHouse, FourOfAKind, StraightFlush, UnderPair, BottomPair, MiddlePair, TopPair, OverPair, Trips, Set }

    public enum FlushDraws { None, FlushDrawHigh, FlushDrawRed, FlushDrawWhite, FlushDrawLow, FlushCompass, FlushDrawBloss, FlushDrawMade }

    public enum ActionStreets { Preflop, Flop, Turn, River }

    public enum StreamStates { StartingUp, Processing, Finished }

    public enum StackSizes { Unknown, Short, Medium, Deep }

    /// <summary>
    /// The 169 hold'em starting hands, strongest first (ordered by equity against one random
    /// hand), so that 170 - value grows with strength; each name is "_" plus the hand.
    /// </summary>
    public enum HoleCardsValue
    {
        Unknown = 0,
        _AA = 1, _KK, _QQ, _JJ, _TT, _99, _88, _AKs, _77, _AQs, _AJs, _AKo,
        _ATs, _AQo, _AJo, _KQs, _ATo, _A9s, _66, _KJs, _A8s, _KJo, _A9o, _KQo,
        _KTs, _A7s, _QTs, _55, _K9s, _QJs, _KTo, _A6s, _A5s, _A8o, _A4s, _A3s,
        _A7o, _Q9s, _K9o, _QJo, _K8s, _A6o, _A5o, _A2s, _JTs, _K6s, _QTo, _K7s,
        _A4o, _44, _K8o, _J9s, _K5s, _Q8s, _A3o, _Q9o, _K7o, _K4s, _JTo, _A2o,
        _K6o, _J8s, _K3s, _Q7s, _33, _T9s, _Q6s, _J9o, _Q8o, _K5o, _Q5s, _K2s,
        _J7s, _K4o, _T8s, _Q4s, _Q7o, _K3o, _Q3s, _T9o, _98s, _T7s, _Q6o, _J8o,
        _Q2s, _J6s, _22, _J5s, _K2o, _T8o, _Q5o, _J7o, _Q4o, _T6s, _J4s, _97s,
        _J6o, _J3s, _98o, _Q3o, _J5o, _J2s, _T7o, _87s, _96s, _Q2o, _T5s, _T4s,
        _97o, _J4o, _T6o, _86s, _76s, _J3o, _T2s, _T3s, _95s, _87o, _85s, _J2o,
        _94s, _T5o, _96o, _75s, _T4o, _86o, _65s, _T3o, _95o, _84s, _76o, _93s,
        _54s, _92s, _74s, _T2o, _85o, _64s, _83s, _94o, _53s, _75o, _82s, _84o,
        _73s, _93o, _65o, _92o, _63s, _43s, _54o, _74o, _62s, _64o, _72s, _52s,
        _83o, _82o, _42s, _73o, _53o, _63o, _32s, _43o, _52o, _72o, _62o, _42o,
        _32o
    }

    public enum ExactPositions { Unknown, SmallBlind, BigBlind, UnderTheGun, MiddlePosition, Cutoff, Button }
}
