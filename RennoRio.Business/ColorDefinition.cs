using System;
using System.Collections.Generic;
using RennoRio.Business.Database;

namespace RennoRio.Business
{
    /// <summary>
    /// A colour rule: the players whose stats lie in every range, and whose notes meet every
    /// required definition, get its prefix (colour) and badge.
    /// </summary>
    public class ColorDefinition
    {
        public string Description { get; set; }
        public string Prefix { get; set; }
        public string BadgeFile { get; set; }
        public int BadgeIndex { get; set; }
        public int Priority { get; set; }
        public bool IsInactive { get; set; }
        public List<ReadRangeHolder> RequiredNoteCaddy { get; set; }
        public List<ColorStatRange> ColorStatRanges { get; set; }

        public event EventHandler<HM2StatValueRequestEventArgs> requestStatValue;

        public ColorDefinition()
        {
            BadgeIndex = -1;
            RequiredNoteCaddy = new List<ReadRangeHolder>();
            ColorStatRanges = new List<ColorStatRange>();
        }

        public bool IsStatsMeetCriteria(string playerName, Sites site, PlayerStats stats, List<AbstractPostgre> databases, bool isLogging, out string requiredCriteria, bool isSeek)
        {
            throw new NotImplementedException("issue 9: colour rules");
        }
    }

    public class ColorStatRange
    {
        public string StatName { get; set; }
    }

    /// <summary>
    /// A note definition that a colour rule requires of the player.
    /// </summary>
    public class ReadRangeHolder
    {
        public Guid DefinitionID { get; set; }
    }

    public class ColorManager
    {
        public List<ColorDefinition> Definitions { get; set; }

        public ColorManager()
        {
            Definitions = new List<ColorDefinition>();
        }

        public static ColorManager Load(string path)
        {
            throw new NotImplementedException("issue 9: colour rules");
        }
    }

    /// <summary>
    /// The colour rules written as ColorDefinitions.xml on first run.
    /// </summary>
    public static class DefaultColors
    {
        public static string ColorFile
        {
            get { throw new NotImplementedException("issue 9: colour rules"); }
        }
    }

    /// <summary>
    /// A player's stats for one game type and size.
    /// </summary>
    public class PlayerStats
    {
        public GameTypes GameType { get; set; }
        public GameSizes GameSize { get; set; }
        public decimal Vpip { get; set; }
        public int VpipSample { get; set; }
        public decimal BetRaisePre { get; set; }
        public decimal WinRate { get; set; }
    }

    /// <summary>
    /// A stat that the host offers.
    /// </summary>
    public class HM2Stat
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }
}
