using System;
using System.Linq;

namespace NoteCaddy.Business
{
    /// <summary>
    /// Holds a request that needs to be processed by the NoteCacheThread
    /// </summary>
    public class CacheRequest : ICloneable
    {
        #region Properties

        /// <summary>
        /// Id of the player to get the note from
        /// </summary>
        public int PlayerID { get; set; }

        /// <summary>
        /// The type of game
        /// </summary>
        public string PokerGameType { get; set; }

        /// <summary>
        /// The number of players the game is being played with
        /// </summary>
        public int NumberOfPlayers { get; set; }

        /// <summary>
        /// The tourney number if it is a tourney
        /// </summary>
        public string TourneyNumber { get; set; }

        /// <summary>
        /// True if the priority needs to be set to the top
        /// </summary>
        public bool IsCritical { get; set; }

        /// <summary>
        /// Gets or sets if holdem is allowed
        /// </summary>
        public bool IsAllowHoldem { get; set; }

        /// <summary>
        /// Gets or sets if Omaha is allowed.
        /// </summary>
        public bool IsAllowOmaha { get; set; }

        /// <summary>
        /// Average stack size 
        /// </summary>
        public int AverageStackSize { get; set; }

        /// <summary>
        /// The table name.
        /// </summary>
        public string TableName
        {
            get;
            set;
        }

        /// <summary>
        /// The table name prefix.
        /// </summary>
        public string Prefix
        {
            get;
            set;
        }

        /// <summary>
        /// A dummy string to use for these methods to save from initializing new strings all over the place (to increase performance)
        /// </summary>
        string strOut = "";

        #endregion


        #region Constructors

        /// <summary>
        /// Empty constructor
        /// </summary>
        public CacheRequest()
        {
            TableName = "";
            Prefix = "";
        }

        /// <summary>
        /// string constructor
        /// </summary>
        /// <param name="input"></param>
        public CacheRequest(string input)
        {
            string[] inputSplit = input.Split(new char[] { ';' });

            PlayerID = int.Parse(inputSplit[0]);
            PokerGameType = inputSplit[1];
            NumberOfPlayers = int.Parse(inputSplit[2]);
            TourneyNumber = inputSplit[3];
            IsCritical = bool.Parse(inputSplit[4]);
            IsAllowHoldem = bool.Parse(inputSplit[5]);
            IsAllowOmaha = bool.Parse(inputSplit[6]);

            // previously this was defaulted to "" in here so old usage is capabile with this method change
            if (inputSplit.Count() > 7) TableName = inputSplit[7];
            if (inputSplit.Count() > 8) Prefix = inputSplit[8];
            if (inputSplit.Count() > 9) AverageStackSize = int.Parse(inputSplit[9]);

            
        }

        #endregion


        #region Public methods

        #region Overriden methods

        /// <summary>
        /// Compares two requests to check for equality
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (obj == null || obj.GetType() != typeof(CacheRequest))
            {
                return false;
            }
            CacheRequest c = (CacheRequest)obj;

            return Math.Abs(PlayerID) == Math.Abs(c.PlayerID) && PokerGameType == c.PokerGameType &&
                NumberOfPlayers == c.NumberOfPlayers && TourneyNumber == c.TourneyNumber && IsCritical == c.IsCritical &&
                IsAllowHoldem == c.IsAllowHoldem && IsAllowOmaha == c.IsAllowOmaha && AverageStackSize == c.AverageStackSize;
        }


        /// <summary>
        /// Convert the contents of the variable as a detailed string
        /// </summary>
        /// <returns></returns>
        public string ToLongString()
        {
            strOut = PlayerID + ";" + PokerGameType + ";" + NumberOfPlayers + ";" + TourneyNumber + ";" + IsCritical + ";" +
                     IsAllowHoldem + ";" + IsAllowOmaha + ";" + TableName + ";" + Prefix + ";" + AverageStackSize;

            return strOut;
        }


        /// <summary>
        /// Convert the contents of the variable as a detailed string
        /// </summary>
        /// <returns></returns>
        public string ToShortString()
        {
            strOut = PlayerID + ";" + PokerGameType + ";" + NumberOfPlayers + ";" + TourneyNumber + ";" + IsCritical + ";" +
                     IsAllowHoldem + ";" + IsAllowOmaha + ";" + TableName + ";";

            return strOut;
        }


        /// <summary>
        /// Shallow copy
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        #endregion

        #endregion
    }
}
