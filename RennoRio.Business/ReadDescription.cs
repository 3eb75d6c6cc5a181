/*
 * Holds one note definition: its filters over preflop to river actions, partition ranges, display
 * flags and running totals. The constructor gives each new definition a fresh ID, empty lists and
 * -1 in TotalInstances, TotalOpportunities and BadgeIndex. LoadReadsFromDirectory and SaveToFile
 * use the same pair of formats, chosen by file extension on reading and by IsBinary on writing. A
 * definition saved into a folder is read back by the next LoadReadsFromDirectory on that folder,
 * as XML through XmlSerializer or as n2d through BinaryFormatter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using RennoRio.Business.Database;

namespace RennoRio.Business
{
    /// <summary>
    /// A note definition: which actions in a hand make a note, and how the note reads.
    /// </summary>
    [Serializable]
    public partial class ReadDescription
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Output { get; set; }
        public string Documentation { get; set; }
        public List<string> Tags { get; set; }
        public string CompositeExpression { get; set; }
        public string DefaultPopup { get; set; }
        public string BadgeFile { get; set; }
        public int BadgeIndex { get; set; }
        public bool IsUseZeroForNotFound { get; set; }
        public int NotePriority { get; set; }
        public int PackID { get; set; }
        public bool IsActive { get; set; }
        public bool IsBinary { get; set; }
        public List<string> LicenseKeys { get; set; }
        public List<PlayerActionFilterCollection> PreflopActionFilters { get; set; }
        public List<PlayerActionFilterCollection> FlopActionFilters { get; set; }
        public List<PlayerActionFilterCollection> TurnActionFilters { get; set; }
        public List<PlayerActionFilterCollection> RiverActionFilters { get; set; }
        public List<PreviousPreflopAction> PreviousPreflopactions { get; set; }
        public int MinimumOccurrences { get; set; }
        public int MinimumSuccessPercent { get; set; }
        public List<PartitionRange> PlayerPartitionRanges { get; set; }
        public List<PartitionRange> AverageStackPartitionRanges { get; set; }
        public long TotalInstances { get; set; }
        public long TotalOpportunities { get; set; }
        public decimal TotalNetBigBlinds { get; set; }
        public long TotalStrength { get; set; }
        public int StrengthInstances { get; set; }
        public List<string> ManuallySetPopups { get; set; }
        public long TotalRuntime { get; set; }
        public bool IsComposite { get; set; }
        public bool IsShowOpportunities { get; set; }
        public bool IsCyborgNote { get; set; }
        public bool IsSNGWizard { get; set; }
        public bool IsGiveNoteToEnemy { get; set; }
        public bool IsBystanderNote { get; set; }
        public bool IsShowInNotesPopup { get; set; }
        public bool IsLogDefinition { get; set; }
        public bool UseCaddySpark { get; set; }
        public ReadDescriptionStates State { get; set; }

        public ReadDescription()
        {
            // XmlSerializer runs this constructor before it sets the elements it finds, so a file
            // with an ID element keeps that ID, and a file without one gets a new random ID on
            // every load.
            ID = Guid.NewGuid();
            // Every list starts empty rather than null, so callers and the serializers can add to
            // them at once.
            Tags = new List<string>();
            LicenseKeys = new List<string>();
            PreflopActionFilters = new List<PlayerActionFilterCollection>();
            FlopActionFilters = new List<PlayerActionFilterCollection>();
            TurnActionFilters = new List<PlayerActionFilterCollection>();
            RiverActionFilters = new List<PlayerActionFilterCollection>();
            PreviousPreflopactions = new List<PreviousPreflopAction>();
            PlayerPartitionRanges = new List<PartitionRange>();
            AverageStackPartitionRanges = new List<PartitionRange>();
            ManuallySetPopups = new List<string>();
            // -1 is a value no count can take, so it tells a definition whose totals were never
            // filled from one whose totals are zero.
            TotalInstances = -1;
            TotalOpportunities = -1;
            // -1 lies outside any zero-based index, so the badge index starts as no badge chosen.
            BadgeIndex = -1;
            IsActive = true;
        }

        /// <summary>
        /// Reads every xml and n2d definition directly in the folder, in file name order; a file
        /// that does not parse is logged and skipped.
        /// </summary>
        public static List<ReadDescription> LoadReadsFromDirectory(string directory)
        {
            // A missing folder gives an empty list, not an exception.
            List<ReadDescription> definitions = new List<ReadDescription>();
            if (!Directory.Exists(directory))
                return definitions;

            // GetFiles without a SearchOption looks only in the folder itself, not in its
            // subfolders.
            List<string> files = new List<string>(Directory.GetFiles(directory, "*.xml"));
            files.AddRange(Directory.GetFiles(directory, "*.n2d"));
            // Sorting the full paths while ignoring case fixes the load order apart from how the
            // file system lists files, and it mixes both formats by name: "a.n2d" loads before
            // "b.xml".
            files.Sort(StringComparer.OrdinalIgnoreCase);

            // One XmlSerializer is built before the loop and reused for every XML file.
            XmlSerializer serializer = new XmlSerializer(typeof(ReadDescription));
            foreach (string file in files)
            {
                try
                {
                    // The using block closes the file even when deserializing throws, before the
                    // catch below runs.
                    using (FileStream stream = File.OpenRead(file))
                    {
                        // The extension test ignores case, so "X.N2D" is read as binary too.
                        if (file.EndsWith(".n2d", StringComparison.OrdinalIgnoreCase))
                            definitions.Add((ReadDescription)new BinaryFormatter().Deserialize(stream));
                        else
                            definitions.Add((ReadDescription)serializer.Deserialize(stream));
                    }
                }
                catch (Exception ex)
                {
                    // The catch covers both opening and parsing errors. Only the message is
                    // logged, the file is left out of the result, and the remaining files still
                    // load.
                    Logger.WriteError("Could not load definition " + file + ": " + ex.Message);
                }
            }
            return definitions;
        }

        /// <summary>
        /// Writes the definition to the path plus ".n2d" when it is binary, else plus ".xml".
        /// </summary>
        public void SaveToFile(string pathWithoutExtension)
        {
            // The extension follows IsBinary, matching what LoadReadsFromDirectory expects.
            // File.Create replaces a file of the same name, and a file with the other extension is
            // left untouched.
            using (FileStream stream = File.Create(pathWithoutExtension + (IsBinary ? ".n2d" : ".xml")))
            {
                if (IsBinary)
                    new BinaryFormatter().Serialize(stream, this);
                else
                    new XmlSerializer(typeof(ReadDescription)).Serialize(stream, this);
            }
        }
    }
}
