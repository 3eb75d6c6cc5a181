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

    public enum HandClassifications { None, HighCard, Pair, TwoPair, ThreeOfAKind, Straight, Flush, FullHouse, FourOfAKind, StraightFlush }

    public enum FlushDraws { None, FlushDrawHigh, FlushDrawRed, FlushDrawWhite, FlushDrawLow, FlushCompass, FlushDrawBloss, FlushDrawMade }

    public enum ActionStreets { Preflop, Flop, Turn, River }

    public enum StreamStates { StartingUp, Processing, Finished }

    public enum StackSizes { Unknown, Short, Medium, Deep }

    public enum HoleCardsValue { Unknown = 0 }

    public enum ExactPositions { Unknown, SmallBlind, BigBlind, UnderTheGun, MiddlePosition, Cutoff, Button }
}
