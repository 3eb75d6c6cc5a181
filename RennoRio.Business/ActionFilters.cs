using System;
using System.Collections.Generic;
using System.Linq;
using RennoRio.Business.Database;

namespace RennoRio.Business
{
    public partial class ReadDescription
    {
        private static readonly string[] StreetNames = { "preflop", "flop", "turn", "river" };

        /// <summary>
        /// True when the player's actions match the filters: the previous preflop actions, then on
        /// each street that has filters one of them. isShowOpportunities tells that the player
        /// reached the last filtered street with everything before it matched; readStatus why the
        /// hand failed; guiltyParty who took the first matched previous action marked
        /// IsGiveNoteToThisPlayer.
        /// </summary>
        public bool GetReadFromHand(PlayerHand ph, List<ColorDefinition> colorDefinitions, List<AbstractPostgre> databases, bool isLogging, out string readStatus, out bool isShowOpportunities, out string guiltyParty, bool isSeek)
        {
            readStatus = "";
            isShowOpportunities = false;
            guiltyParty = "";

            List<PlayerActionFilterCollection>[] filters = { PreflopActionFilters, FlopActionFilters, TurnActionFilters, RiverActionFilters };
            int lastStreet = -1;
            for (int street = 0; street < filters.Length; street++)
                if (filters[street] != null && filters[street].Count > 0)
                    lastStreet = street;
            bool hasPrevious = PreviousPreflopactions != null && PreviousPreflopactions.Count > 0;
            if (lastStreet < 0 && !hasPrevious)
            {
                readStatus = "the definition has no filters";
                return false;
            }

            List<PreflopAction> ownPreflop = VoluntaryActions(ph);
            if (hasPrevious)
            {
                if (ownPreflop.Count == 0)
                {
                    readStatus = "the player did not act preflop";
                    return false;
                }
                if (!MatchPreviousActions(ph, ownPreflop[0], out guiltyParty))
                {
                    guiltyParty = "";
                    readStatus = "the actions before the player preflop did not match";
                    return false;
                }
            }

            for (int street = 0; street <= lastStreet; street++)
            {
                if (filters[street] == null || filters[street].Count == 0)
                    continue;
                List<Tuple<string, string>> actions = street == 0
                    ? ownPreflop.Select(a => Tuple.Create(a.MyAction.ToString(), a.MyReaction.ToString())).ToList()
                    : new[] { ph.FlopActions, ph.TurnActions, ph.RiverActions }[street - 1].Select(a => Tuple.Create(a.MyAction.ToString(), a.MyReaction.ToString())).ToList();
                if (actions.Count == 0)
                {
                    readStatus = "the player did not act on the " + StreetNames[street];
                    return false;
                }
                if (street == lastStreet)
                    isShowOpportunities = true;
                if (!filters[street].Any(f => f.IsMatch(actions)))
                {
                    readStatus = "the player's " + StreetNames[street] + " actions (" + string.Join(", ", actions.Select(a => a.Item1)) + ") matched no filter";
                    return false;
                }
            }
            if (lastStreet < 0)
                isShowOpportunities = true;
            return true;
        }

        /// <summary>
        /// The player's preflop actions without the posting of blinds.
        /// </summary>
        private static List<PreflopAction> VoluntaryActions(PlayerHand ph)
        {
            return ph.PreFlopActions.Where(a => !a.MyAction.In(PreflopActions.Blind, PreflopActions.RaiseBigBlindAction)).ToList();
        }

        /// <summary>
        /// The other players' preflop actions that put chips in before the player's first action
        /// (smaller pot before them), in order, must be the PreviousPreflopactions.
        /// </summary>
        private bool MatchPreviousActions(PlayerHand ph, PreflopAction firstOwn, out string guiltyParty)
        {
            guiltyParty = "";
            var before = (from tp in ph.Hand.PlayersByName.Values
                          where tp.CurrentHand != null && tp.CurrentHand != ph
                          from a in VoluntaryActions(tp.CurrentHand)
                          where a.PotSize < firstOwn.PotSize && !a.MyReaction.In(TableActions.Fold, TableActions.Check)
                            && !a.MyAction.In(PreflopActions.Fold, PreflopActions.Check)
                          orderby a.PotSize
                          select new { tp.Name, Action = Tuple.Create(a.MyAction.ToString(), a.MyReaction.ToString()) }).ToList();
            if (before.Count != PreviousPreflopactions.Count)
                return false;
            for (int i = 0; i < before.Count; i++)
            {
                if (!PlayerActionFilterCollection.IsMatch(PreviousPreflopactions[i].Action, before[i].Action))
                    return false;
                if (PreviousPreflopactions[i].IsGiveNoteToThisPlayer && guiltyParty == "")
                    guiltyParty = before[i].Name;
            }
            return true;
        }
    }

    /// <summary>
    /// One accepted sequence of a player's actions on a street. Each name matches an action whose
    /// MyAction (PreflopActions preflop, PostflopActions after) or MyReaction (TableActions) has
    /// that name; blind postings are left out preflop.
    /// </summary>
    [Serializable]
    public class PlayerActionFilterCollection
    {
        public string Description { get; set; }

        /// <summary>
        /// The player's actions on the street, in order.
        /// </summary>
        public List<string> Actions { get; set; }

        /// <summary>
        /// When true the player's actions need only begin with Actions; otherwise they must be
        /// exactly Actions.
        /// </summary>
        public bool AllowFurtherActions { get; set; }

        public PlayerActionFilterCollection()
        {
            Actions = new List<string>();
        }

        /// <summary>
        /// Whether the actions, as (MyAction, MyReaction) names, are accepted.
        /// </summary>
        public bool IsMatch(List<Tuple<string, string>> actions)
        {
            if (actions.Count < Actions.Count || (!AllowFurtherActions && actions.Count != Actions.Count))
                return false;
            for (int i = 0; i < Actions.Count; i++)
                if (!IsMatch(Actions[i], actions[i]))
                    return false;
            return true;
        }

        public static bool IsMatch(string name, Tuple<string, string> action)
        {
            return string.Equals(name, action.Item1, StringComparison.OrdinalIgnoreCase) || string.Equals(name, action.Item2, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// An action of a player who acted before the note's player preflop (folds and checks are
    /// not counted), by its PreflopActions or TableActions name.
    /// </summary>
    [Serializable]
    public class PreviousPreflopAction
    {
        public string Action { get; set; }
        public bool IsGiveNoteToThisPlayer { get; set; }
    }

    [Serializable]
    public class PartitionRange
    {
        public int Minimum { get; set; }
        public int Maximum { get; set; }
    }
}
