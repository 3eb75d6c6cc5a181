using System;
using System.Collections.Generic;
using RennoRio.Business.Database;

namespace RennoRio.Business
{
    public partial class ReadDescription
    {
        public bool GetReadFromHand(PlayerHand ph, List<ColorDefinition> colorDefinitions, List<AbstractPostgre> databases, bool isLogging, out string readStatus, out bool isShowOpportunities, out string guiltyParty, bool isSeek)
        {
            throw new NotImplementedException("issue 5: definitions meet hands");
        }
    }

    /// <summary>
    /// One accepted sequence of a player's actions on a street.
    /// </summary>
    [Serializable]
    public class PlayerActionFilterCollection
    {
        public string Description { get; set; }
    }

    /// <summary>
    /// An action of a player who acted before the note's player preflop.
    /// </summary>
    [Serializable]
    public class PreviousPreflopAction
    {
        public bool IsGiveNoteToThisPlayer { get; set; }
    }

    [Serializable]
    public class PartitionRange
    {
        public int Minimum { get; set; }
        public int Maximum { get; set; }
    }
}
