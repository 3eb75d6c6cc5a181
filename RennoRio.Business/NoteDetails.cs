using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RennoRio.Business
{
    /// <summary>
    /// A note on a player from one definition, for one game type, size and table type, with how
    /// often the definition applied (Instances) out of how often it could have (Opportunities).
    /// </summary>
    [Serializable]
    public class NoteDetails
    {
        public string Prefix { get; set; }
        public string Text { get; set; }
        public string RawText { get; set; }
        public string PlayerName { get; set; }
        public string GuiltyParty { get; set; }
        public string ErrorDescription { get; set; }
        public int MinimumOccurrences { get; set; }
        public int RequiredSuccessPercentage { get; set; }
        public int SparkOverride { get; set; }
        public Dictionary<int, int> SparkRange { get; set; }
        public string ReadID { get; set; }
        public string OutputTokens { get; set; }
        public ReadDescription Definition { get; set; }
        public Player Player { get; set; }
        public Hand LastHand { get; set; }
        public int Instances { get; set; }
        public int Opportunities { get; set; }
        public double ExpressionResult { get; set; }
        public decimal NetBigBlinds { get; set; }
        public int OLD_ID { get; set; }
        public int MinimumPlayerRange { get; set; }
        public int MaximumPlayerRange { get; set; }
        public GameTypes GameType { get; set; }
        public GameSizes GameSize { get; set; }
        public TableTypes TableType { get; set; }
        public int MinimumAverageStackRange { get; set; }
        public int MaximumAverageStackRange { get; set; }
        public List<int> GuiltyHands { get; set; }
        public bool ShowPrefix { get; set; }
        public bool ShowPercentage { get; set; }
        public bool ShowOpportunities { get; set; }
        public bool IsMarkedForDeath { get; set; }
        public DateTime LastModified { get; set; }
        public ImplicitStrengthStatutes ImplicitStatus { get; set; }

        public NoteDetails()
        {
            SparkRange = new Dictionary<int, int>();
            GuiltyHands = new List<int>();
            LastModified = DateTime.Now;
        }

        /// <summary>
        /// Instances as a percentage of opportunities (0 without opportunities).
        /// </summary>
        public decimal Success
        {
            get { return Opportunities > 0 ? (decimal)Instances * 100 / Opportunities : 0; }
        }

        /// <summary>
        /// Percentage points by which Success lies above (positive) or below (negative) the
        /// definition's overall rate; 0 below GlobalController.MinimumOpportunitiesForDeviation
        /// opportunities or when the definition has no overall rate yet.
        /// </summary>
        public decimal Deviation
        {
            get
            {
                if (Definition == null || Definition.TotalOpportunities <= 0 || Opportunities < GlobalController.MinimumOpportunitiesForDeviation)
                    return 0;
                return Success - (decimal)Definition.TotalInstances * 100 / Definition.TotalOpportunities;
            }
        }

        /// <summary>
        /// The player's rate lies at least CriticalDeviation points away from the overall rate.
        /// </summary>
        public bool IsCritical
        {
            get { return Math.Abs(Deviation) >= CriticalDeviation; }
        }

        private const decimal CriticalDeviation = 20;

        public bool IsFitToBeShown()
        {
            return !IsMarkedForDeath && Instances >= MinimumOccurrences && Success >= RequiredSuccessPercentage;
        }

        /// <summary>
        /// The key of the note's definition: ReadID, else the definition's ID; null for a manual note.
        /// </summary>
        private string DefinitionKey
        {
            get
            {
                if (!string.IsNullOrEmpty(ReadID))
                    return ReadID.ToLowerInvariant();
                return Definition != null ? Definition.ID.ToString() : null;
            }
        }

        /// <summary>
        /// Same definition (notes without one: same prefix and text), game type, size, table type
        /// and partition ranges.
        /// </summary>
        public override bool Equals(object obj)
        {
            NoteDetails other = obj as NoteDetails;
            if (other == null)
                return false;
            if (DefinitionKey != other.DefinitionKey)
                return false;
            if (DefinitionKey == null && (Prefix != other.Prefix || Text != other.Text))
                return false;
            return GameType == other.GameType && GameSize == other.GameSize && TableType == other.TableType
                && MinimumPlayerRange == other.MinimumPlayerRange && MaximumPlayerRange == other.MaximumPlayerRange
                && MinimumAverageStackRange == other.MinimumAverageStackRange && MaximumAverageStackRange == other.MaximumAverageStackRange;
        }

        public override int GetHashCode()
        {
            string key = DefinitionKey ?? Prefix + "\t" + Text;
            return key.GetHashCode() ^ ((int)GameType << 16) ^ ((int)GameSize << 8) ^ (int)TableType;
        }

        /// <summary>
        /// A new note with both notes' counts, guilty hands, spark ranges and net big blinds, and
        /// the text of the newer one (the other one when both are as new). Neither note changes.
        /// </summary>
        public NoteDetails Combine(NoteDetails other)
        {
            NoteDetails newer = other.LastModified >= LastModified ? other : this;
            NoteDetails result = (NoteDetails)MemberwiseClone();
            result.Text = newer.Text;
            result.RawText = newer.RawText;
            result.OutputTokens = newer.OutputTokens;
            result.ErrorDescription = newer.ErrorDescription;
            result.ImplicitStatus = newer.ImplicitStatus;
            result.LastHand = newer.LastHand ?? LastHand;
            result.LastModified = newer.LastModified;
            result.Instances = Instances + other.Instances;
            result.Opportunities = Opportunities + other.Opportunities;
            result.NetBigBlinds = NetBigBlinds + other.NetBigBlinds;
            result.GuiltyHands = new List<int>(GuiltyHands ?? new List<int>());
            foreach (int hand in other.GuiltyHands ?? new List<int>())
                if (!result.GuiltyHands.Contains(hand))
                    result.GuiltyHands.Add(hand);
            result.SparkRange = new Dictionary<int, int>(SparkRange ?? new Dictionary<int, int>());
            foreach (KeyValuePair<int, int> spark in other.SparkRange ?? new Dictionary<int, int>())
            {
                int count;
                result.SparkRange.TryGetValue(spark.Key, out count);
                result.SparkRange[spark.Key] = count + spark.Value;
            }
            return result;
        }

        /// <summary>
        /// A new list: the first list's notes, each combined with its equal in the second, then
        /// the second list's notes that have no equal in the first.
        /// </summary>
        public static List<NoteDetails> CombineNoteLists(List<NoteDetails> first, List<NoteDetails> second)
        {
            List<NoteDetails> result = new List<NoteDetails>(first);
            foreach (NoteDetails note in second)
            {
                int index = result.IndexOf(note);
                if (index >= 0)
                    result[index] = result[index].Combine(note);
                else
                    result.Add(note);
            }
            return result;
        }

        /// <summary>
        /// The note as note files, the HUD and the logs show it: "PF: text (3/5) 60%" (prefix
        /// when ShowPrefix; counts when ShowOpportunities and percentage when ShowPercentage, for
        /// notes that have opportunities).
        /// </summary>
        public override string ToString()
        {
            string result = Text ?? "";
            if (ShowPrefix && !string.IsNullOrEmpty(Prefix))
                result = Prefix + PrefixSeparator + result;
            if (Opportunities > 0 && ShowOpportunities)
                result += " (" + Instances + "/" + Opportunities + ")";
            if (Opportunities > 0 && ShowPercentage)
                result += " " + Math.Round(Success, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture) + "%";
            return result;
        }

        private const string PrefixSeparator = ": ";
        private static readonly Regex PrefixPattern = new Regex(@"^([^\s:]+): (.*)$");
        private static readonly Regex CountsPattern = new Regex(@"^(.*) \((\d+)/(\d+)\)( \d+%)?$");

        /// <summary>
        /// Reads back one line that ToString wrote. The prefix counts only if it is one of
        /// GlobalController.OrderedPrefixes (when those are set); a line without one is a manual
        /// note (Prefix "M") whose text is the whole line.
        /// </summary>
        public static NoteDetails GetDetailsFromText(string text)
        {
            text = (text ?? "").Trim();
            NoteDetails note = new NoteDetails() { Prefix = "M", Text = text, RawText = text };
            Match prefix = PrefixPattern.Match(text);
            if (!prefix.Success || (GlobalController.OrderedPrefixes != null && GlobalController.OrderedPrefixes.Count > 0
                && !GlobalController.OrderedPrefixes.ContainsKey(prefix.Groups[1].Value)))
                return note;

            note.Prefix = prefix.Groups[1].Value;
            note.ShowPrefix = true;
            note.Text = prefix.Groups[2].Value;
            Match counts = CountsPattern.Match(note.Text);
            if (counts.Success && int.Parse(counts.Groups[3].Value) > 0)
            {
                note.Text = counts.Groups[1].Value;
                note.Instances = int.Parse(counts.Groups[2].Value);
                note.Opportunities = int.Parse(counts.Groups[3].Value);
                note.ShowOpportunities = true;
                note.ShowPercentage = counts.Groups[4].Success;
            }
            note.RawText = note.Text;
            return note;
        }
    }

    /// <summary>
    /// Whether the player showed strength or weakness on a street without showing cards.
    /// </summary>
    [Serializable]
    public class ImplicitStrengthStatutes
    {
        public bool IsFlopImplicitStrength { get; set; }
        public bool IsFlopImplicitWeakness { get; set; }
        public bool IsTurnImplicitStrength { get; set; }
        public bool IsTurnImplicitWeakness { get; set; }
        public bool IsRiverImplicitStrength { get; set; }
        public bool IsRiverImplicitWeakness { get; set; }
    }
}
