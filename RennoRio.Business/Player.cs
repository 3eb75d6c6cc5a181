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
        private DateTime lastScatterModified;

        public int Id { get; set; }
        public string Name { get; set; }
        public Sites Site { get; set; }
        public ClientNotes ClientNotes { get; set; }
        public List<NoteDetails> FileNotes { get; set; }
        public List<NoteDetails> DbNotes { get; set; }
        public List<string> ManualNotes { get; set; }
        public List<ScatterPoint> ScatterPoints { get; set; }

        /// <summary>
        /// The database the player was read from; null for a player only seen in a hand.
        /// </summary>
        internal Database.AbstractPostgre Database { get; set; }

        /// <summary>
        /// Setting it marks the player for his database's next ProcessPendingInserts.
        /// </summary>
        public DateTime LastNotesModified
        {
            get { return lastNotesModified; }
            set
            {
                lastNotesModified = value;
                if (Database != null)
                    Database.MarkPending(this);
            }
        }

        /// <summary>
        /// Setting it marks the player, so that his new ScatterPoints are written.
        /// </summary>
        public DateTime LastScatterModified
        {
            get { return lastScatterModified; }
            set
            {
                lastScatterModified = value;
                if (Database != null)
                    Database.MarkPending(this);
            }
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
    /// Players read from the databases, cached by database and site and name and by database
    /// and id.
    /// </summary>
    public class PlayerLibrary
    {
        private readonly Dictionary<Database.AbstractPostgre, Dictionary<string, Player>> byName = new Dictionary<Database.AbstractPostgre, Dictionary<string, Player>>();
        private readonly Dictionary<Database.AbstractPostgre, Dictionary<int, Player>> byId = new Dictionary<Database.AbstractPostgre, Dictionary<int, Player>>();

        public void Clear()
        {
            lock (byId)
            {
                byName.Clear();
                byId.Clear();
            }
        }

        /// <summary>
        /// The player with that id in the database; null when its players table lacks him.
        /// </summary>
        public Player GetPlayer(int playerId, Database.AbstractPostgre db)
        {
            lock (byId)
            {
                Player player;
                if (byId.ContainsKey(db) && byId[db].TryGetValue(playerId, out player))
                    return player;
                return Add(db.LoadPlayer(null, Sites.None, playerId), db);
            }
        }

        /// <summary>
        /// The player with that name on that site in the database; null when its players table
        /// lacks him.
        /// </summary>
        public Player GetPlayer(string playerName, Sites site, Database.AbstractPostgre db)
        {
            lock (byId)
            {
                Player player;
                if (byName.ContainsKey(db) && byName[db].TryGetValue(site + "\t" + playerName, out player))
                    return player;
                return Add(db.LoadPlayer(playerName, site, 0), db);
            }
        }

        private Player Add(Player player, Database.AbstractPostgre db)
        {
            if (player == null)
                return null;
            if (!byId.ContainsKey(db))
            {
                byId.Add(db, new Dictionary<int, Player>());
                byName.Add(db, new Dictionary<string, Player>());
            }
            byId[db][player.Id] = player;
            byName[db][player.Site + "\t" + player.Name] = player;
            return player;
        }
    }
}
