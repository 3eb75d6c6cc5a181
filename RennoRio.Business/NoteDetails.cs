using System;
using System.Collections.Generic;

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

        public decimal Success
        {
            get { throw new NotImplementedException("issue 5: NoteDetails behaviour"); }
        }

        public decimal Deviation
        {
            get { throw new NotImplementedException("issue 5: NoteDetails behaviour"); }
        }

        public bool IsCritical
        {
            get { throw new NotImplementedException("issue 5: NoteDetails behaviour"); }
        }

        public bool IsFitToBeShown()
        {
            throw new NotImplementedException("issue 5: NoteDetails behaviour");
        }

        public NoteDetails Combine(NoteDetails other)
        {
            throw new NotImplementedException("issue 5: NoteDetails behaviour");
        }

        public static NoteDetails GetDetailsFromText(string text)
        {
            throw new NotImplementedException("issue 5: NoteDetails behaviour");
        }

        public static List<NoteDetails> CombineNoteLists(List<NoteDetails> first, List<NoteDetails> second)
        {
            throw new NotImplementedException("issue 5: NoteDetails behaviour");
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
