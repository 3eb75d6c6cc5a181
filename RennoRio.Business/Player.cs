using System;
using System.Collections.Generic;

namespace RennoRio.Business
{
    /// <summary>
    /// A player of the host's database, with the notes kept on him.
    /// </summary>
    public partial class Player
    {
        private DateTime lastNotesModified;

        public int Id { get; set; }
        public string Name { get; set; }
        public Sites Site { get; set; }
        public ClientNotes ClientNotes { get; set; }
        public List<NoteDetails> FileNotes { get; set; }
        public List<NoteDetails> DbNotes { get; set; }
        public List<string> ManualNotes { get; set; }
        public List<ScatterPoint> ScatterPoints { get; set; }
        public DateTime LastScatterModified { get; set; }

        public DateTime LastNotesModified
        {
            get { return lastNotesModified; }
            set { lastNotesModified = value; }
        }

        public Player()
        {
            FileNotes = new List<NoteDetails>();
            DbNotes = new List<NoteDetails>();
            ManualNotes = new List<string>();
            ScatterPoints = new List<ScatterPoint>();
        }
    }

    /// <summary>
    /// A player's note as a poker site's note file holds it.
    /// </summary>
    public class ClientNotes
    {
        public string ColorCode { get; set; }
        public string Text { get; set; }
        public string TimeStamp { get; set; }
    }

    public class ScatterPoint
    {
        public int HandID { get; set; }
        public decimal PotRatio { get; set; }
        public ActionStreets Street { get; set; }
        public int Strength { get; set; }
        public bool IsRaise { get; set; }
    }

    /// <summary>
    /// Players read from the databases, cached by site and name and by database and id.
    /// </summary>
    public class PlayerLibrary
    {
        public void Clear()
        {
            throw new NotImplementedException("issue 6: databases");
        }

        public Player GetPlayer(int playerId, Database.AbstractPostgre db)
        {
            throw new NotImplementedException("issue 6: databases");
        }

        public Player GetPlayer(string playerName, Sites site, Database.AbstractPostgre db)
        {
            throw new NotImplementedException("issue 6: databases");
        }
    }
}
