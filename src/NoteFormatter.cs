/*
 * Fills a note template with a text description of one player's hand. The template's "$"-prefixed
 * tokens are replaced with wording taken from a PlayerHand: preflop action and raise size,
 * per-street hand class, action, bet size and board, plus hole cards, positions, stack depths,
 * game size, big blind and result. Enum values are turned into display words through the
 * WordMappings dictionary given to the constructor. The filled text is returned, and a variant
 * whose template spaces become '®' is stored in details.OutputTokens. If any step throws, the
 * error is logged and the note is returned with its tokens dropped.
 */
#region Using

using System;
using System.Linq;
using RennoRio.Business;


#endregion

namespace NoteCaddy.Business
{
    /// <summary>
    /// Holds only the word map and the implicit-label switch, so one instance can format any number
    /// of notes; GetFormattedOutput keeps no state between calls.
    /// </summary>
    public class NoteFormatter
    {
        /// <summary>
        /// Keyed by an enum value's ToString() name. Some lookups check ContainsKey first, but the
        /// preflop prefix, the combined street actions and both positions index it directly, so a
        /// missing key there throws and the caller gets the catch fallback.
        /// </summary>
        private WordMappings wordMappings;

       /// <summary>
       /// When false, a street flagged with implicit strength or weakness gets an empty hand
       /// description instead of a label; the shown-down classification is still not used in that
       /// case.
       /// </summary>
       private  bool isPrintValuesForImplicit;


        /// <summary>
        /// Stores both values as given; nothing is checked here, so a null word map only fails
        /// later, inside the try of GetFormattedOutput.
        /// </summary>
        public NoteFormatter(WordMappings wordMappings, bool isPrintValuesForImplicit)
        {
            this.wordMappings = wordMappings;

            this.isPrintValuesForImplicit = isPrintValuesForImplicit;
        }

        /// <summary>
        /// Builds every token's value first and substitutes them all at the end, so each value is
        /// computed even when the template does not use it. Returns the filled text and, as a side
        /// effect, sets details.OutputTokens.
        /// </summary>
        public string GetFormattedOutput(RennoRio.Business.NoteDetails details, RennoRio.Business.PlayerHand ph)
        {

            try
            {
                details.ToString();
                string noteText = details.Text;
                string position = "";
                // Text without any "$" has nothing to substitute, so it is returned as is and
                // OutputTokens only gets its spaces swapped for '®'.
                if (!noteText.Contains("$"))
                {
                    details.OutputTokens = noteText.Replace(' ', '®');
                    return noteText;
                }

                string pfAction = ph.MyLastPreFlopAction.ToString();
                // If the map has no word for the action, the raw enum name stays as the displayed
                // text.
                if (wordMappings.Words.ContainsKey(ph.MyLastPreFlopAction.ToString()))
                {
                    pfAction = wordMappings.Words[ph.MyLastPreFlopAction.ToString()];
                }

                string pfactionrange = "";
                // A mapped word containing "-N", or no preflop action at all, may get a prefix:
                // when it has no "/" yet, there are at least two preflop actions and it is not
                // "5-N bet", the word for the second-to-last action is put in front. For example,
                // words A then B give "A/B".
                if (pfAction.Contains("-N") || ph.MyLastPreFlopAction == PreflopActions.None)
                {

                    //Limped 3bet - we want to show a more complex pfaction.
                    if (!pfAction.Contains("/") && ph.PreFlopActions.Count > 1 && pfAction != "5-N bet")
                    {
                        // Indexes the map directly, so a missing word for the earlier action
                        // throws and sends the call to the catch fallback.
                        string additionalWord = wordMappings.Words[ph.PreFlopActions[ph.PreFlopActions.Count - 2].MyAction.ToString()];

                        pfAction = additionalWord + "/" + pfAction;
                    }
                }
                // The range form always has braces, even when empty, so "$pfactionrange" becomes
                // "{}" rather than disappearing.
                pfactionrange = "{" + pfAction + "}";

                string pfRaiseInBigBlinds = "";
                // Takes the first preflop action that passes the In test against the four raise
                // values and divides its amount by the big blind. For example, 1.25 with a 0.5 big
                // blind gives 2.5, shown as "2.5"; a raise of 3 with a big blind of 1 shows "3.0".
                // A zero big blind throws and leads to the fallback.
                if (ph.PreFlopActions.Where(p => p.MyAction.In(new []{PreflopActions.Raise,PreflopActions.Raise2,PreflopActions.Raise3,PreflopActions.Raise4})).Count() > 0)
                {
                    decimal raisePfAmount = ph.PreFlopActions.Where(p => p.MyAction.In( new []{PreflopActions.Raise,PreflopActions.Raise2,PreflopActions.Raise3,PreflopActions.Raise4})).First().Amount / ph.Hand.BigBlind;

                    pfRaiseInBigBlinds = raisePfAmount.ToString("0.0");
                }

                string handFlopRange = "";
                string handFlop = "";
                // Hand descriptions are only filled when the note has at least one instance. The
                // order is implicit strength, then implicit weakness, then the mapped
                // classification. The classification also needs a showdown and a word in the map.
                if (details.Instances > 0)
                {
                    if (details.ImplicitStatus != null && details.ImplicitStatus.IsFlopImplicitStrength)
                    {
                        if (isPrintValuesForImplicit)
                        {
                            handFlop = "impl. strength";
                        }
                    }
                    else if (details.ImplicitStatus != null && details.ImplicitStatus.IsFlopImplicitWeakness)
                    {
                        if (isPrintValuesForImplicit)
                        {
                            handFlop = "impl. weakness";           
                        }

                    }
                    else if (ph.FlopHandClassification != HandClassifications.None && ph.Stats.ShowedDown == 1 && wordMappings.Words.ContainsKey(ph.FlopHandClassification.ToString()) && details.Instances > 0)
                    {

                        handFlop = wordMappings.Words[ph.FlopHandClassification.ToString()];

                        // Straight outs above three are added after a slash, so a flop word W with
                        // 8 outs becomes "W/8"; three or fewer outs add nothing.
                        if (ph.FlopStraightOuts > 3)
                        {
                            handFlop = handFlop + "/" + ph.FlopStraightOuts;
                        }
                    }
                }

                handFlopRange = "{" + handFlop + "}";

                string handTurnRange = "";
                string handTurn = "";
                // The turn follows the same order and rules as the flop, including the outs
                // suffix.
                if (details.Instances > 0)
                {
                    if (details.ImplicitStatus != null && details.ImplicitStatus.IsTurnImplicitStrength)
                    {
                        if (isPrintValuesForImplicit)
                        {
                            handTurn = "impl. strength";                        
                        }
                    }
                    else if (details.ImplicitStatus != null && details.ImplicitStatus.IsTurnImplicitWeakness)
                    {
                        if (isPrintValuesForImplicit)
                        {
                            handTurn = "impl. weakness";                        
                        }

                    }
                    else if (ph.TurnHandClassification != HandClassifications.None && wordMappings.Words.ContainsKey(ph.TurnHandClassification.ToString()) && details.Instances > 0 && ph.Stats.ShowedDown == 1)
                    {

                        handTurn = wordMappings.Words[ph.TurnHandClassification.ToString()];

                        if (ph.TurnStraightOuts > 3)
                        {
                            handTurn = handTurn + "/" + ph.TurnStraightOuts;
                        }
                    }
                }
                handTurnRange = "{" + handTurn + "}";

                string handRiverRange = "";
                string handRiver = "";
                // The river uses the same order but never adds an outs suffix.
                if (details.Instances > 0)
                {
                    if (details.ImplicitStatus != null && details.ImplicitStatus.IsRiverImplicitStrength)
                    {
                        if (isPrintValuesForImplicit)
                        {
                            handRiver = "impl. strength";                        
                        }
                    }
                    else if (details.ImplicitStatus != null && details.ImplicitStatus.IsRiverImplicitWeakness)
                    {
                        if (isPrintValuesForImplicit)
                        {
                            handRiver = "impl. weakness";                        
                        }

                    }
                    else if (ph.RiverHandClassification != HandClassifications.None && ph.Stats.ShowedDown == 1 && wordMappings.Words.ContainsKey(ph.RiverHandClassification.ToString()) && details.Instances > 0)
                    {

                        // Only reached with a showdown and a mapped word; otherwise the river hand
                        // stays empty and its range is "{}".
                        handRiver = wordMappings.Words[ph.RiverHandClassification.ToString()];
                    }
                }

                handRiverRange = "{" + handRiver + "}";

                string flopActionOutput = "";
                string flopActionRange = "";
                // "None" means the player is recorded as check-passing but no flop action exists.
                // If the last action has no mapped word, the output stays empty.
                if (ph.MyLastFlopAction == PostflopActions.CheckPassOrNoActionFromBet && ph.FlopActions.Count == 0)
                {
                    flopActionOutput = "None";
                }
                else if (wordMappings.Words.ContainsKey(ph.MyLastFlopAction.ToString()))
                {
                    flopActionOutput = wordMappings.Words[ph.MyLastFlopAction.ToString()];
                }

                // With two or more flop actions, an output containing "-N", or a last action that
                // is a check-pass, is replaced by "previous/last" words. This uses the last
                // recorded action, which need not be MyLastFlopAction. An output that already has
                // "/" is kept.
                if (ph.FlopActions.Count > 1)
                {

                    if (flopActionOutput.Contains("-N") || ph.FlopActions[ph.FlopActions.Count - 1].MyAction  == PostflopActions.CheckPassOrNoActionFromBet)
                    {
                        if (!flopActionOutput.Contains("/"))
                        {
                            string firstOne = "";
                            if (wordMappings.Words.ContainsKey(ph.FlopActions[ph.FlopActions.Count - 2].MyAction.ToString()))
                            {
                                firstOne = wordMappings.Words[ph.FlopActions[ph.FlopActions.Count - 2].MyAction.ToString()];
                                // Only the earlier action's word is checked first; a missing word
                                // for the last action throws and leads to the fallback.
                                flopActionOutput = firstOne + "/" + wordMappings.Words[ph.FlopActions[ph.FlopActions.Count - 1].MyAction.ToString()];
                            }
                        }

                    }
                }
                flopActionRange = "{" + flopActionOutput + "}";

                // Sizes only a bet made as the first flop action, as amount over pot at that
                // moment. The bands are >1 "over", >0.9 "full", >0.7 "3/4", >0.4 "1/2", else
                // "1/4". For example, 6 into 8 is 0.75, giving "3/4". Exactly 0.4 gives "1/4"
                // because each test is strict. A zero pot throws.
                string flopBetAsPotFraction = "";
                if (ph.FlopActions.Count > 0)
                {
                    if (ph.FlopActions[0].MyAction.In( new [] { PostflopActions.Bet1, PostflopActions.Bet2, PostflopActions.Bet3, PostflopActions.Bet4, PostflopActions.Bet5 }))
                    {
                        decimal fraction = ph.FlopActions[0].Amount / ph.FlopActions[0].PotSize;

                        if (fraction > 1m)
                        {
                            flopBetAsPotFraction = "over";
                        }
                        else if (fraction > 0.9m)
                        {
                            flopBetAsPotFraction = "full";
                        }
                        else if (fraction > 0.7m)
                        {
                            flopBetAsPotFraction = "3/4";
                        }
                        else if (fraction > 0.4m)
                        {
                            flopBetAsPotFraction = "1/2";
                        }
                        else
                        {
                            flopBetAsPotFraction = "1/4";
                        }
                    }
                }

                // Same banding as the flop, applied to the first turn action when it is a bet.
                string turnBetAsPotFraction = "";
                if (ph.TurnActions.Count > 0)
                {
                    if (ph.TurnActions[0].MyAction.In(new []{PostflopActions.Bet1, PostflopActions.Bet2, PostflopActions.Bet3, PostflopActions.Bet4, PostflopActions.Bet5}))
                    {
                        decimal fraction = ph.TurnActions[0].Amount / ph.TurnActions[0].PotSize;

                        if (fraction > 1m)
                        {
                            turnBetAsPotFraction = "over";
                        }
                        else if (fraction > 0.9m)
                        {
                            turnBetAsPotFraction = "full";
                        }
                        else if (fraction > 0.7m)
                        {
                            turnBetAsPotFraction = "3/4";
                        }
                        else if (fraction > 0.4m)
                        {
                            turnBetAsPotFraction = "1/2";
                        }
                        else
                        {
                            turnBetAsPotFraction = "1/4";
                        }
                    }
                }

                string turnActionOutput = "";
                string turnActionRange = "";
                // Same rules as the flop action: "None" for a recorded check-pass with no turn
                // actions, otherwise the mapped word or empty.
                if (ph.MyLastTurnAction == PostflopActions.CheckPassOrNoActionFromBet && ph.TurnActions.Count == 0)
                {
                    turnActionOutput = "None";
                }
                else if (wordMappings.Words.ContainsKey(ph.MyLastTurnAction.ToString()))
                {
                    turnActionOutput = wordMappings.Words[ph.MyLastTurnAction.ToString()];
                }

                // As on the flop, a "-N" word or a closing check-pass becomes "previous/last" when
                // there are at least two turn actions and no "/" yet.
                if (ph.TurnActions.Count > 1)
                {

                    if (turnActionOutput.Contains("-N") || ph.TurnActions[ph.TurnActions.Count - 1].MyAction  == PostflopActions.CheckPassOrNoActionFromBet)
                    {
                        if (!turnActionOutput.Contains("/"))
                        {
                            string firstOne = "";
                            if (wordMappings.Words.ContainsKey(ph.TurnActions[ph.TurnActions.Count - 2].MyAction.ToString()))
                            {
                                firstOne = wordMappings.Words[ph.TurnActions[ph.TurnActions.Count - 2].MyAction.ToString()];
                                turnActionOutput = firstOne + "/" + wordMappings.Words[ph.TurnActions[ph.TurnActions.Count - 1].MyAction.ToString()];
                            }
                        }
                    }
                }
                turnActionRange = "{" + turnActionOutput + "}";

                string riverActionOutput = "";
                string riverActionRange = "";
                // Unlike flop and turn, a mapped last action is used only if river actions exist.
                // If it has no word, the first river action's word is tried instead.
                if (ph.MyLastRiverAction == PostflopActions.CheckPassOrNoActionFromBet && ph.RiverActions.Count == 0)
                {
                    riverActionOutput = "None";
                }
                else if (ph.RiverActions.Count > 0 && wordMappings.Words.ContainsKey(ph.MyLastRiverAction.ToString()))
                {
                    riverActionOutput = wordMappings.Words[ph.MyLastRiverAction.ToString()];
                }
                else if (ph.RiverActions.Count > 0 && wordMappings.Words.ContainsKey(ph.RiverActions[0].MyAction.ToString()))
                {
                    riverActionOutput = wordMappings.Words[ph.RiverActions[0].MyAction.ToString()];
                }

                // Same "previous/last" merge as the other streets, with the two conditions tested
                // in the opposite order to the same effect.
                if (ph.RiverActions.Count > 1)
                {

                    if (ph.RiverActions[ph.RiverActions.Count - 1].MyAction == PostflopActions.CheckPassOrNoActionFromBet || riverActionOutput.Contains("-N"))
                    {
                        if (!riverActionOutput.Contains("/"))
                        {
                            string firstOne = "";
                            if (wordMappings.Words.ContainsKey(ph.RiverActions[ph.RiverActions.Count - 2].MyAction.ToString()))
                            {
                                firstOne = wordMappings.Words[ph.RiverActions[ph.RiverActions.Count - 2].MyAction.ToString()];
                                riverActionOutput = firstOne + "/" + wordMappings.Words[ph.RiverActions[ph.RiverActions.Count - 1].MyAction.ToString()];
                            }
                        }

                    }
                }
                riverActionRange = "{" + riverActionOutput + "}";
                

                // Same pot-fraction bands, applied to the first river action when it is a bet.
                string riverBetAsPotFraction = "";
                if (ph.RiverActions.Count > 0)
                {
                    if (ph.RiverActions[0].MyAction.In( new [] { PostflopActions.Bet1, PostflopActions.Bet2, PostflopActions.Bet3, PostflopActions.Bet4, PostflopActions.Bet5 }))
                    {
                        decimal fraction = ph.RiverActions[0].Amount / ph.RiverActions[0].PotSize;

                        if (fraction > 1m)
                        {
                            riverBetAsPotFraction = "over";
                        }
                        else if (fraction > 0.9m)
                        {
                            riverBetAsPotFraction = "full";
                        }
                        else if (fraction > 0.7m)
                        {
                            riverBetAsPotFraction = "3/4";
                        }
                        else if (fraction > 0.4m)
                        {
                            riverBetAsPotFraction = "1/2";
                        }
                        else
                        {
                            riverBetAsPotFraction = "1/4";
                        }
                    }
                }

                // Only full ring, six-max and heads-up get a label; any other game size leaves
                // "$gamesize" replaced by an empty string.
                string gameSize = "";
                switch (ph.Hand.GameSize)
                {
                    case GameSizes.FullRing:
                        gameSize = "9m";
                        break;
                    case GameSizes.SixMax:
                        gameSize = "6m";
                        break;

                    case GameSizes.HeadsUp:
                        gameSize = "hu";
                        break;
                }

                // Replaced before OutputTokens is derived from noteText, so this value appears in
                // both outputs, unlike the main chain which runs on each separately.
                noteText = noteText.Replace("$playersdealtin", ph.Hand.PlayersByName.Count.ToString());


                // Keeps the first character of each of the first three space-separated cards. For
                // example, "Ah Kd 7c" gives "AK7". A marker for the flop's flush-draw texture is
                // then added. A board with fewer than three parts throws.
                string flopBoardMod = "";
                if (!string.IsNullOrEmpty(ph.Hand.FlopBoard))
                {
                    var boardParts = ph.Hand.FlopBoard.Split(' ');
                    flopBoardMod =boardParts[0][0].ToString() + boardParts[1][0] + boardParts[2][0];
                    switch (ph.Hand.BoardTexture.FlopFlushDraw)
                    {
                        case FlushDraws.FlushDrawHigh:
                            flopBoardMod += "r";
                            break;
                        case FlushDraws.FlushDrawRed:
                            flopBoardMod += "ss";
                            break;

                        case  FlushDraws.FlushDrawWhite:
                            flopBoardMod += "sss";
                            break;
                    }
                }
                
             

                // Builds on flopBoardMod, so the flop's marker stays inside the turn string. For
                // example, flop "AK7ss" with a fourth card "2s" gives "AK7ss2" before the turn
                // marker. TurnBoard must hold all four cards, because index 3 is read.
                string turnBoardMod = "";
                if (!string.IsNullOrEmpty(ph.Hand.TurnBoard))
                {
                    var boardParts = ph.Hand.TurnBoard.Split(' ');
                    turnBoardMod = flopBoardMod + boardParts[3][0];
                    switch (ph.Hand.BoardTexture.TurnFlushDraw)
                    {
                        case FlushDraws.FlushDrawRed:
                            turnBoardMod += "ss";
                            break;

                        case FlushDraws.FlushDrawWhite:
                        case FlushDraws.FlushDrawLow:
                            turnBoardMod += "s";
                            break;
                        case FlushDraws.FlushCompass:
                            turnBoardMod += "ds";
                            break;
                    }
                }
                

                // Extends the turn string the same way with the fifth card at index 4, then adds
                // "s" only for the four listed river textures.
                string riverBoardMod = "";
                if (!string.IsNullOrEmpty(ph.Hand.RiverBoard))
                {
                    var boardParts = ph.Hand.RiverBoard.Split(' ');
                    riverBoardMod = turnBoardMod + boardParts[4][0];
                    switch (ph.Hand.BoardTexture.RiverFlushDraw)
                    {
                        case FlushDraws.FlushDrawWhite:
                        case FlushDraws.FlushDrawLow:
                        case FlushDraws.FlushDrawBloss:
                        case FlushDraws.FlushDrawMade:
                            riverBoardMod += "s";
                            break;
                    }
                }


                string flopboardrange = "{" + flopBoardMod + "}";
                string turnboardrange = "{" + turnBoardMod + "}";
                string riverboardrange = "{" + riverBoardMod + "}";

                // Own cards are shown only for a single-instance note whose player showed down.
                // Five-long hole cards use the hand's HoleCards text minus its first character;
                // other lengths go through Cards.ToShortString.
                string cardrange = "{}";
                string cards = "";
                if (details.Instances == 1 && ph.TablePlayer.MyHoleCards != null && ph.TablePlayer.CurrentHand.Stats.ShowedDown == 1)
                {
                    if (ph.TablePlayer.MyHoleCards.Length == 5)
                    {
                        cardrange = "{" + ph.HoleCards.ToString().Substring(1) + "}";
                        cards = ph.HoleCards.ToString().Substring(1);
                    }
                    else
                    {
                        RennoRio.Business.Cards c = new RennoRio.Business.Cards(ph.TablePlayer.MyHoleCards);

                        cards = c.ToShortString();
                        cardrange = "{" + cards + "}";
                    }
                }

                // Enemy cards need a single instance and a known enemy but no showdown check. The
                // five-long case reads the enemy's current hand HoleCards.
                string enemycardrange = "{}";
                if (details.Instances == 1 && ph.EnemyPlayer !=null && ph.EnemyPlayer.MyHoleCards != null)
                {
                    if (ph.EnemyPlayer.MyHoleCards.Length == 5)
                    {
                        enemycardrange = "{" + ph.EnemyPlayer.CurrentHand.HoleCards.ToString().Substring(1) + "}";
                    }
                    else
                    {
                        RennoRio.Business.Cards c = new RennoRio.Business.Cards(ph.EnemyPlayer.MyHoleCards);

                        enemycardrange = "{" + c.ToShortString() + "}";
                    }
                }

                // "Unknown" is removed only from the range form; "$cards" and "$enemycardrange"
                // keep the text as built.
                cardrange = cardrange.Replace("Unknown", "");

                // Position comes from the first flop action, and only when the player saw the flop
                // and has flop actions; otherwise "$flopposition" becomes empty.
                if (ph.Stats.SawFlop == 1 && ph.FlopActions.Count > 0)
                {
                    if (ph.FlopActions[0].IsInPosition)
                    {
                        position = "IP";
                    }
                    else
                    {
                        position = "OOP";
                    }
                }

                // Uses the effective stack of the first preflop action that is not a blind or a
                // big-blind raise, then turns its generalized size into a description. If every
                // action is a blind, First throws and the fallback runs.
                if (noteText.Contains("$effectivestack") && ph.PreFlopActions.Count > 0)
                {
                  RennoRio.Business.StackSizes stackclass =  RennoRio.Business.Hand.GetStackSizeGeneralization( ph.PreFlopActions.First(a => !a.MyAction.In( new []{PreflopActions.RaiseBigBlindAction, PreflopActions.Blind} )).EffectiveStack);

                  noteText = noteText.Replace("$effectivestack", RennoRio.Business.Hand.GetStackDescription(stackclass));
                }

                // When nobody saw the street, the token becomes " 0 BB " with its spaces. The turn
                // and river checks below work the same way with their own counts and stacks.
                if (noteText.Contains("$flopeffectivestack"))
                {
                    if (ph.Hand.PlayersSawFlop > 0)
                    {
                        noteText = noteText.Replace("$flopeffectivestack", RennoRio.Business.Hand.GetStackDescription(RennoRio.Business.Hand.GetStackSizeGeneralization(ph.Hand.FlopEffectiveStack)));
                    }
                    else
                    {
                        noteText = noteText.Replace("$flopeffectivestack", " 0 BB ");
                    }
                }
                if (noteText.Contains("$turneffectivestack"))
                {
                    if (ph.Hand.PlayersSawTurn > 0)
                    {
                        noteText = noteText.Replace("$turneffectivestack", RennoRio.Business.Hand.GetStackDescription(RennoRio.Business.Hand.GetStackSizeGeneralization(ph.Hand.TurnEffectiveStack)));
                    }
                    else
                    {
                        noteText = noteText.Replace("$turneffectivestack", " 0 BB ");
                    }
                }
                if (noteText.Contains("$rivereffectivestack"))
                {
                    if (ph.Hand.PlayersSawRiver > 0)
                    {
                        noteText = noteText.Replace("$rivereffectivestack", RennoRio.Business.Hand.GetStackDescription(RennoRio.Business.Hand.GetStackSizeGeneralization(ph.Hand.RiverEffectiveStack)));
                    }
                    else
                    {
                        noteText = noteText.Replace("$rivereffectivestack", " 0 BB ");
                    }
                }


                // Formats with two decimals and then strips ".00", so 2 gives "2" while 0.5 stays
                // "0.50". The "$bigblind" token later gets "bb" in front, as in "bb2".
                string bb = ph.Hand.BigBlind.ToString("0.00");
                bb = bb.Replace(".00", "");


                // Indexed directly, so a position with no mapped word throws; the enemy position
                // below does the same only when an enemy exists.
                string posOutput = wordMappings.Words[ph.ExactPosition.ToString()];

                string enemyPosOutput = "";
                if (ph.EnemyPlayer != null)
                {
                    enemyPosOutput = wordMappings.Words[ph.EnemyPlayer.CurrentHand.ExactPosition.ToString()];
                }
                // "split" needs winnings below the loss but within 10% of it: won 10 and lost 10.5
                // gives 11 > 10.5. Won 5 and lost 10 fails that test and, being above zero, gives
                // "won"; zero winnings stay "lost".
                string winorlose = "lost";
                if (ph.Stats.AmountWon < ph.Stats.AmountLost && ph.Stats.AmountWon * 1.1m > ph.Stats.AmountLost)
                {
                    winorlose = "split";
                }
                else if (ph.Stats.AmountWon > 0)
                {
                    winorlose = "won";
                }

                // Each range token is replaced before its shorter bare token, such as
                // "$pfactionrange" before "$pfaction" and "$flopboardrange" before "$flopboard".
                // Swapping them would leave "range" text behind.
                string output = noteText.Replace("$pfposition", posOutput).Replace("$distancefrombutton", ph.DistanceFromButton.ToString()).Replace("$enemypfposition", enemyPosOutput).Replace("$stacksize", RennoRio.Business.Hand.GetStackDescription(ph.StackClassification)).Replace("$cards", cards).Replace("$cardrange", cardrange).Replace("$enemycardrange", enemycardrange).Replace("$pfactionrange", pfactionrange).Replace("$pfraiseinbigblinds", pfRaiseInBigBlinds).Replace("$pfaction", pfAction).Replace("$flopboardrange", flopboardrange).Replace("$flopboard", flopBoardMod).Replace("$flophandrange", handFlopRange).Replace("$flophand", handFlop).Replace("$flopactionrange", flopActionRange).Replace("$flopaction", flopActionOutput).Replace("$turnboardrange", turnboardrange).Replace("$turnboard", turnBoardMod).Replace("$turnhandrange", handTurnRange).Replace("$turnhand", handTurn).Replace("$turnactionrange", turnActionRange).Replace("$turnaction", turnActionOutput).Replace("$riverboardrange", riverboardrange).Replace("$riverboard", riverBoardMod).Replace("$riverhandrange", handRiverRange).Replace("$riverhand", handRiver).Replace("$riveractionrange", riverActionRange).Replace("$riveraction", riverActionOutput).Replace("$flopbetaspotfraction", flopBetAsPotFraction).Replace("$turnbetaspotfraction", turnBetAsPotFraction).Replace("$riverbetaspotfraction", riverBetAsPotFraction).Replace("$gamesize", gameSize).Replace("$flopposition", position).Replace("$bigblind", "bb" + bb).Replace("$winorlose", winorlose);

                // Spaces become '®' before substitution, so only the template's own spaces are
                // marked. Values inserted below, such as " 0 BB " or stack descriptions, keep
                // plain spaces.
                details.OutputTokens = noteText.Replace(' ', '®');

                // Repeats the same replacement chain on the marked text; any change to the token
                // list must be made in both chains.
                details.OutputTokens = details.OutputTokens.Replace("$pfposition", posOutput).Replace("$distancefrombutton", ph.DistanceFromButton.ToString()).Replace("$enemypfposition", enemyPosOutput).Replace("$stacksize", RennoRio.Business.Hand.GetStackDescription(ph.StackClassification)).Replace("$cards", cards).Replace("$cardrange", cardrange).Replace("$enemycardrange", enemycardrange).Replace("$pfactionrange", pfactionrange).Replace("$pfraiseinbigblinds", pfRaiseInBigBlinds).Replace("$pfaction", pfAction).Replace("$flopboardrange", flopboardrange).Replace("$flopboard", flopBoardMod).Replace("$flophandrange", handFlopRange).Replace("$flophand", handFlop).Replace("$flopactionrange", flopActionRange).Replace("$flopaction", flopActionOutput).Replace("$turnboardrange", turnboardrange).Replace("$turnboard", turnBoardMod).Replace("$turnhandrange", handTurnRange).Replace("$turnhand", handTurn).Replace("$turnactionrange", turnActionRange).Replace("$turnaction", turnActionOutput).Replace("$riverboardrange", riverboardrange).Replace("$riverboard", riverBoardMod).Replace("$riverhandrange", handRiverRange).Replace("$riverhand", handRiver).Replace("$riveractionrange", riverActionRange).Replace("$riveraction", riverActionOutput).Replace("$flopbetaspotfraction", flopBetAsPotFraction).Replace("$turnbetaspotfraction", turnBetAsPotFraction).Replace("$riverbetaspotfraction", riverBetAsPotFraction).Replace("$gamesize", gameSize).Replace("$flopposition", position).Replace("$bigblind", "bb" + bb).Replace("$winorlose", winorlose);

               // The check is made on the template text but the cut is made on the output, from
               // its last " w " to the end. OutputTokens keeps that ending.
               if (details.Definition != null && details.Definition.IsCyborgNote && noteText.EndsWith(" w "))
                   {
                       output = output.Remove(output.LastIndexOf(" w "));
                   }
                   return output;
            }
            catch (Exception ex)
            {
                // On any failure, the stack trace and message are logged and the note rebuilt from
                // details.ToString(). Words starting with "$" are dropped, so text "a $x b" comes
                // back as "a b". OutputTokens may already be set by then, or not.
                RennoRio.Business.Logger.WriteError(ex.StackTrace + " " + ex.Message);
                string[] wds  = details.ToString().Split();
                string result = "";
                foreach (string wd in wds)
                {
                    if (!wd.StartsWith("$"))
                    {
                        result = result + wd + " ";
                    } 
                }

                return result.Trim();

            }
        }
    }
}
