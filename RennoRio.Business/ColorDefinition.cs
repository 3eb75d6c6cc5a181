using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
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

        /// <summary>
        /// True when every stat range holds for the player's stats and every required note
        /// holds for his notes in the databases; otherwise requiredCriteria names the first
        /// criterion that failed. VPIP, PFR, BB/100 and Hands come from the stats; any other stat
        /// is asked of the host through requestStatValue, and fails when the host has no value.
        /// </summary>
        public bool IsStatsMeetCriteria(string playerName, Sites site, PlayerStats stats, List<AbstractPostgre> databases, bool isLogging, out string requiredCriteria, bool isSeek)
        {
            requiredCriteria = "";

            foreach (ColorStatRange range in ColorStatRanges)
            {
                decimal value;
                if (!TryGetStatValue(playerName, site, stats, range.StatName, out value))
                {
                    requiredCriteria = range.StatName + " not found";
                    return false;
                }
                if (isLogging)
                {
                    Logger.WriteLog(Description + ": " + range.StatName + " = " + value + ", range " + range.Minimum + " - " + range.Maximum);
                }
                if (value < range.Minimum || value > range.Maximum)
                {
                    requiredCriteria = range.StatName + " " + value + " not in " + range.Minimum + " - " + range.Maximum;
                    return false;
                }
            }

            foreach (ReadRangeHolder holder in RequiredNoteCaddy)
            {
                NoteDetails note = FindNote(playerName, site, databases, holder.DefinitionID);
                if (note == null)
                {
                    requiredCriteria = "note " + holder.DefinitionID + " not found";
                    return false;
                }
                if (note.Instances < holder.Minimum || note.Instances > holder.Maximum)
                {
                    requiredCriteria = "note " + holder.DefinitionID + " instances " + note.Instances + " not in " + holder.Minimum + " - " + holder.Maximum;
                    return false;
                }
            }

            return true;
        }

        private bool TryGetStatValue(string playerName, Sites site, PlayerStats stats, string statName, out decimal value)
        {
            switch (statName.ToUpperInvariant())
            {
                case "VPIP":
                    value = stats.Vpip;
                    return true;
                case "PFR":
                    value = stats.BetRaisePre;
                    return true;
                case "BB/100":
                    value = stats.WinRate;
                    return true;
                case "HANDS":
                    value = stats.VpipSample;
                    return true;
            }

            HM2StatValueRequestEventArgs args = new HM2StatValueRequestEventArgs
            {
                PlayerName = playerName,
                Site = AbstractPostgre.GetHemSite(site),
                RequestedStat = statName
            };
            EventHandler<HM2StatValueRequestEventArgs> handler = requestStatValue;
            if (handler != null)
            {
                handler(this, args);
            }
            value = args.ReturnedValue;
            return args.IsFound;
        }

        /// <summary>
        /// The player's note of the given definition in the first database that holds one.
        /// </summary>
        private static NoteDetails FindNote(string playerName, Sites site, List<AbstractPostgre> databases, Guid definitionID)
        {
            foreach (AbstractPostgre db in databases)
            {
                Player player = GlobalController.PlayerLibrary.GetPlayer(playerName, site, db);
                if (player == null)
                {
                    continue;
                }
                NoteDetails note = player.DbNotes.FirstOrDefault(n => n.ReadID == definitionID.ToString());
                if (note != null)
                {
                    return note;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// A stat of a colour rule with the lowest and highest value it may take.
    /// </summary>
    public class ColorStatRange
    {
        public string StatName { get; set; }
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; }
    }

    /// <summary>
    /// A note definition that a colour rule requires of the player, with the range of instances
    /// his note of it must have.
    /// </summary>
    public class ReadRangeHolder
    {
        public Guid DefinitionID { get; set; }
        public int Minimum { get; set; }
        public int Maximum { get; set; }
    }

    /// <summary>
    /// The colour rules of one file.
    /// </summary>
    public class ColorManager
    {
        public List<ColorDefinition> Definitions { get; set; }

        public ColorManager()
        {
            Definitions = new List<ColorDefinition>();
        }

        public static ColorManager Load(string path)
        {
            using (StreamReader reader = new StreamReader(path))
            {
                return (ColorManager)new XmlSerializer(typeof(ColorManager)).Deserialize(reader);
            }
        }
    }

    /// <summary>
    /// The colour rules written as ColorDefinitions.xml on first run (DefaultColors.xml, an
    /// embedded resource of this assembly).
    /// </summary>
    public static class DefaultColors
    {
        public static string ColorFile
        {
            get
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RennoRio.Business.DefaultColors.xml"))
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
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
