/*
 * Keeps in-memory notes for each player at each table during the running session, with the hands
 * that triggered them. It lets callers switch a table's view between all notes, the entire
 * session, or the last N minutes. AddNewSessionNote writes to every collection at once. The view
 * methods clear a table's TableNotes and PlayerHands and rebuild them from NoteHistory, which
 * keeps every note added. A thread started by the constructor drops players idle for more than ten
 * minutes. The public methods take lockObj, re-entrantly where one calls another, and
 * PlayerAtTable and PlayerTableNoteHolder give value equality so freshly built keys find existing
 * dictionary entries.
 */
using System;
using System.Collections.Generic;
using RennoRio.Business;
using System.Linq;
using System.Threading;

namespace NoteCaddy.Business
{
    public class SessionNotes
    {
        #region Variables and Properties

        private CaddyModel model;

        /// <summary>
        /// Notes currently shown for each player at a table; entries are merged with
        /// NoteDetails.CombineNoteLists rather than appended.
        /// </summary>
        public Dictionary<PlayerAtTable, List<NoteDetails>> TableNotes { get; set; }
        /// <summary>
        /// Time of each player's latest note at a table; Cleanup reads it to find idle entries, and
        /// the shortcut methods use its keys as the list of known tables.
        /// </summary>
        public Dictionary<PlayerAtTable, DateTime> TableLastNotes { get; set; }
        /// <summary>
        /// Hands behind each note definition for a player at a table, keyed by player, table and
        /// definition ID; read by GetPlayerNoteHistoryHands.
        /// </summary>
        public Dictionary<PlayerTableNoteHolder, List<Hand>> PlayerHands { get; set; }
        /// <summary>
        /// Label of each table's current view: "All Notes", "Entire Session", or "Since " followed
        /// by a short time.
        /// </summary>
        public Dictionary<string, string> TableSessionStates { get; set; }
        /// <summary>
        /// Hands that produced a note this session; Cleanup removes a table's hands when a player
        /// there goes idle.
        /// </summary>
        public List<Hand> AllSessionHands { get; set; }
        /// <summary>
        /// Every note added, with its player, time and hand; the clear methods leave it intact, so
        /// EntireTableSession and LastTableMinutes can rebuild views from it.
        /// </summary>
        public List<NoteHistoryHolder> NoteHistory { get; set; }
        
        private object lockObj = new object();

        System.Windows.Threading.DispatcherTimer tmrCleaner;

        #endregion

        #region Constructor

        public SessionNotes(CaddyModel model)
        {
            TableNotes = new Dictionary<PlayerAtTable, List<NoteDetails>>();
            TableLastNotes = new Dictionary<PlayerAtTable, DateTime>();
            PlayerHands = new Dictionary<PlayerTableNoteHolder, List<Hand>>();
            AllSessionHands = new List<Hand>();
            TableSessionStates = new Dictionary<string, string>();
            NoteHistory = new List<NoteHistoryHolder>();

            this.model = model;

            // Cleanup loops until GlobalController.IsApplicationClosing is set, so this thread
            // runs for the life of the application.
            Thread thread = new Thread(new ThreadStart(Cleanup));
            thread.Start();
        }

        #endregion

        #region Private functions

        /// <summary>
        /// Every 30 seconds, removes the notes, last-note time, table state, table hands and
        /// history of each player whose last note is more than ten minutes old.
        /// </summary>
        private void Cleanup()
        {
            while (!GlobalController.IsApplicationClosing)
            {
                // Sleeping in one-second steps instead of 30 seconds at once lets the thread
                // return within about a second of shutdown.
                for (int i = 0; i < 30; i++)
                {
                    Thread.Sleep(1000);
                    if (GlobalController.IsApplicationClosing) return;
                }

                // Any exception in a pass is swallowed, so the loop keeps running and tries again
                // 30 seconds later.
                try
                {
                    lock (lockObj)
                    {
                        List<PlayerAtTable> killList = new List<PlayerAtTable>();
                        foreach (PlayerAtTable player in TableLastNotes.Keys.ToList())
                        {
                            // For example, a last note at 10:00 checked at 10:11 gives 11 minutes,
                            // above 10, so the player is removed; with the 30-second cadence,
                            // removal happens between 10 and about 10.5 minutes after the last
                            // note.
                            TimeSpan diff = DateTime.Now - TableLastNotes[player];
                            if (diff.TotalMinutes > 10)
                            {
                                killList.Add(player);
                            }
                        }

                        foreach (PlayerAtTable player in killList.ToList())
                        {
                            Logger.WriteLog("Clearing SESSION notes from player/table: " + player.PlayerID + "/" + player.TableName + " due to inactivity", false);
                            TableNotes.Remove(player);
                            TableLastNotes.Remove(player);
                            // The state is keyed by table name alone, so it is removed for the
                            // whole table even if other players there are still active.
                            TableSessionStates.Remove(player.TableName);

                            var hds = AllSessionHands.Where(h => h.Table.Name == player.TableName);

                            foreach (var hd in hds.ToList())
                            {
                                AllSessionHands.Remove(hd);
                            }
                        }

                        // History entries are dropped only for the removed player/table pairs,
                        // after all removals in this pass.
                        var his = NoteHistory.Where(h => h.PlayerAtTable.In(killList.ToArray()));

                        foreach (var hi in his.ToList())
                        {
                            NoteHistory.Remove(hi);
                        }
                    }
                }
                catch { }
            }
        }
        #endregion

        #region Getting Values Functions

        /// <summary>
        /// Returns a new list of the notes to display, filtered by IsFitToBeShown; an unknown
        /// player or table yields an empty list.
        /// </summary>
        public List<NoteDetails> GetPlayerSessionNotes(int playerID, string tableName)
        {
            lock (lockObj)
            {
                PlayerAtTable player = new PlayerAtTable() { PlayerID = playerID, TableName = tableName };
                List<NoteDetails> returnList = new List<NoteDetails>();

                if (model.Settings.IsCombineSessionNotesAcrossTables)
                {
                    // In combined mode tableName is ignored and the notes from every table the
                    // player sits at are merged into one list.
                    foreach (KeyValuePair<PlayerAtTable, List<NoteDetails>> pair in TableNotes.Where(t => t.Key.PlayerID == playerID).ToList())
                    {
                        returnList = NoteDetails.CombineNoteLists(returnList, pair.Value);
                    }
                }
                else
                {
                    if (TableNotes.ContainsKey(player)) { returnList.AddRange(TableNotes[player]); }
                }

                return returnList.Where(o => o.IsFitToBeShown()).ToList();
            }
        }

        /// <summary>
        /// Because this is an iterator, nothing runs until the caller enumerates it, and the lock
        /// stays held between yields until enumeration ends or the enumerator is disposed.
        /// </summary>
        public IEnumerable<string> GetPlayerNoteHistoryHands(int playerID, Guid definitionID, string tableName)
        {
            lock (lockObj)
            {
                if (model.Settings.IsCombineSessionNotesAcrossTables)
                {
                    // Combined mode yields the hands for this definition from every table the
                    // player is at, table by table.
                    var list = PlayerHands.Where(ph => (ph.Key.NoteID == definitionID && ph.Key.PlayerAtTable.PlayerID == playerID));

                    foreach (var pair in list.ToList())
                    {
                        var hds = pair.Value;

                        foreach (Hand hd in hds.ToList())
                        {
                            yield return hd.Text;
                        }
                    }
                }
                else
                {
                    PlayerAtTable player = new PlayerAtTable() { PlayerID = playerID, TableName = tableName };
                    PlayerTableNoteHolder playerTableNote = new PlayerTableNoteHolder() { PlayerAtTable = player, NoteID = definitionID };

                    if (PlayerHands.ContainsKey(playerTableNote))
                    {
                        foreach (Hand hd in PlayerHands[playerTableNote].ToList())
                        {
                            yield return hd.Text;
                        }
                    }
                }
            }
        }

        #endregion              

        #region Adding/Removing Notes

        /// <summary>
        /// Records one note firing for a player: merges it into TableNotes, stamps the activity
        /// time, sets a default "All Notes" state for a new table, and stores the current hand
        /// under the note and in the history.
        /// </summary>
        public void AddNewSessionNote(TablePlayer tp, string tableName, NoteDetails nd)
        {
            lock (lockObj)
            {
                PlayerAtTable player = new PlayerAtTable() { PlayerID = tp.Player.Id, TableName = tableName };
                PlayerTableNoteHolder playerTableNote = new PlayerTableNoteHolder() { PlayerAtTable = player, NoteID = nd.Definition.ID };

                //Add to tables note history
                if (!TableNotes.ContainsKey(player)) { TableNotes.Add(player, new List<NoteDetails>()); }
                // CombineNoteLists merges the new note into the existing list instead of adding a
                // duplicate entry.
                TableNotes[player] = NoteDetails.CombineNoteLists(TableNotes[player], new List<NoteDetails> {nd});

                //Table last not added
                if (!TableLastNotes.ContainsKey(player)) { TableLastNotes.Add(player, DateTime.Now); }

                //Add to table session states
                if (!TableSessionStates.ContainsKey(tableName)) { TableSessionStates.Add(tableName, "All Notes"); }

                //Update last note date/time
                TableLastNotes[player] = DateTime.Now;
               
                //Add to player table note
                if (!PlayerHands.ContainsKey(playerTableNote)) { PlayerHands.Add(playerTableNote, new List<Hand>()); }
                // The hand is added on every call, so the same hand can appear more than once for
                // one key.
                PlayerHands[playerTableNote].Add(tp.CurrentHand.Hand);

                // The Contains check keeps one entry per hand, as Hand's equality defines it.
                if (!AllSessionHands.Contains(tp.CurrentHand.Hand))
                {
                    AllSessionHands.Add(tp.CurrentHand.Hand);
                }

                NoteHistory.Add(new NoteHistoryHolder() { PlayerAtTable = player, Note = nd, TimeAdded = DateTime.Now, Hand = tp.CurrentHand.Hand });
            }
        }

        /// <summary>
        /// Empties the table's current view so only notes added from now on appear, and labels the
        /// state "Since" with the current time; NoteHistory and TableLastNotes are left as they
        /// are.
        /// </summary>
        public void ClearTableSessionNotes(string tableName)
        {
            lock (lockObj)
            {
                foreach (var pair in TableNotes.Where(t => t.Key.TableName == tableName).ToList())
                {
                    TableNotes.Remove(pair.Key);
                }

                foreach (var pair in PlayerHands.Where(h => h.Key.PlayerAtTable.TableName == tableName).ToList())
                {
                    PlayerHands.Remove(pair.Key);
                }

                if (!TableSessionStates.ContainsKey(tableName)) { TableSessionStates.Add(tableName, "Since " + DateTime.Now.ToShortTimeString()); }
                else { TableSessionStates[tableName] = "Since " + DateTime.Now.ToShortTimeString(); }
            }
        }

        /// <summary>
        /// Clears the current views for every table; states, history and activity times stay, so
        /// views can still be rebuilt.
        /// </summary>
        public void ClearTableSessionNotes()
        {
            lock (lockObj)
            {
                TableNotes.Clear();
                PlayerHands.Clear();
            }
        }        

        /// <summary>
        /// Rebuilds the table's view from every note in NoteHistory for that table, then labels it
        /// "Entire Session".
        /// </summary>
        public void EntireTableSession(string tableName)
        {
            ClearTableSessionNotes(tableName);

            lock (lockObj)
            {
                // The lock is reentrant, so ClearTableSessionNotes above can lock and release
                // before this block locks again.
                foreach (NoteHistoryHolder holder in NoteHistory.Where(h => h.PlayerAtTable.TableName == tableName))
                {
                    if (!TableNotes.ContainsKey(holder.PlayerAtTable))
                    {
                        TableNotes.Add(holder.PlayerAtTable, new List<NoteDetails>());
                    }

                    TableNotes[holder.PlayerAtTable] = NoteDetails.CombineNoteLists(TableNotes[holder.PlayerAtTable],
                                                                          new List<NoteDetails>() { holder.Note });

                    PlayerTableNoteHolder playerTableNote = new PlayerTableNoteHolder() { PlayerAtTable = holder.PlayerAtTable, NoteID = holder.Note.Definition.ID };
                    if (!PlayerHands.ContainsKey(playerTableNote)) { PlayerHands.Add(playerTableNote, new List<Hand>()); }
                    PlayerHands[playerTableNote].Add(holder.Hand);
                }

                if (!TableSessionStates.ContainsKey(tableName)) { TableSessionStates.Add(tableName, "Entire Session"); }
                else { TableSessionStates[tableName] = "Entire Session"; }
            }
        }

        /// <summary>
        /// Rebuilds the table's view from history entries no older than the given number of
        /// minutes.
        /// </summary>
        public void LastTableMinutes(string tableName, int minutes)
        {
            ClearTableSessionNotes(tableName);

            lock (lockObj)
            {
                // For example, minutes = 15 at 20:30 keeps entries added at or after 20:15, and
                // the state becomes "Since " followed by 20:15 in the current culture's short time
                // format.
                foreach (NoteHistoryHolder holder in NoteHistory.Where(h => (h.PlayerAtTable.TableName == tableName && (DateTime.Now - h.TimeAdded).TotalMinutes <= minutes)))
                {
                    if (!TableNotes.ContainsKey(holder.PlayerAtTable))
                    {
                        TableNotes.Add(holder.PlayerAtTable, new List<NoteDetails>());
                    }

                    TableNotes[holder.PlayerAtTable] = NoteDetails.CombineNoteLists(TableNotes[holder.PlayerAtTable],
                                                                          new List<NoteDetails>() { holder.Note });

                    PlayerTableNoteHolder playerTableNote = new PlayerTableNoteHolder() { PlayerAtTable = holder.PlayerAtTable, NoteID = holder.Note.Definition.ID };
                    if (!PlayerHands.ContainsKey(playerTableNote)) { PlayerHands.Add(playerTableNote, new List<Hand>()); }
                    PlayerHands[playerTableNote].Add(holder.Hand);
                }

                // The start time is computed after the loop, so it can be a little later than the
                // cutoff used when filtering.
                DateTime startTime = DateTime.Now.AddMinutes(-minutes);

                if (!TableSessionStates.ContainsKey(tableName)) { TableSessionStates.Add(tableName, "Since " + startTime.ToShortTimeString()); }
                else { TableSessionStates[tableName] = "Since " + startTime.ToShortTimeString(); }
            }
        }

        /// <summary>
        /// Only relabels the state; TableNotes and PlayerHands are not rebuilt here.
        /// </summary>
        public void SetAllNotes(string tableName)
        {
            lock (lockObj)
            {
                if (!TableSessionStates.ContainsKey(tableName)) { TableSessionStates.Add(tableName, "All Notes"); }
                else { TableSessionStates[tableName] = "All Notes"; }
            }
        }


        // SHORT CUTS

        public void LastTableMinutes(int minutes)
        {
            // Applies the view to every table in TableLastNotes; a table with several players is
            // handled once per player, and because each pass clears first, the result is the same.
            lock (lockObj)
            {
                foreach (PlayerAtTable table in TableLastNotes.Keys.ToList())
                {
                    LastTableMinutes(table.TableName, minutes);
                }
            }
        }

        public void EntireTableSession()
        {
            lock (lockObj)
            {
                foreach (PlayerAtTable table in TableLastNotes.Keys.ToList())
                {
                    EntireTableSession(table.TableName);
                }
            }
        }

        public void SetAllNotes()
        {
            lock (lockObj)
            {
                foreach (PlayerAtTable table in TableLastNotes.Keys.ToList())
                {
                    SetAllNotes(table.TableName);
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Key for one player at one table, compared by value so that separately built instances match
    /// in dictionaries.
    /// </summary>
    public class PlayerAtTable
    {
        public int PlayerID { get; set; }
        public string TableName { get; set; }
        public override bool Equals(object obj)
        {
            // Expects obj to be a PlayerAtTable; the cast is not checked.
            PlayerAtTable p = (PlayerAtTable)obj;
            return (PlayerID == p.PlayerID && TableName == p.TableName);
        }
        public override int GetHashCode()
        {
            // Equal ID and name give equal hashes; a null TableName contributes 0.
            return PlayerID.GetHashCode() ^ (TableName == null ? 0 : TableName.GetHashCode());
        }
    }

    public class PlayerTableNoteHolder
    {
        public PlayerAtTable PlayerAtTable { get; set; }
        public Guid NoteID { get; set; }
        public override bool Equals(object obj)
        {
            PlayerTableNoteHolder p = (PlayerTableNoteHolder)obj;
            // The static object.Equals lets two null PlayerAtTable values compare as equal.
            return (Equals(PlayerAtTable, p.PlayerAtTable) && NoteID == p.NoteID);
        }
        public override int GetHashCode()
        {
            return (PlayerAtTable == null ? 0 : PlayerAtTable.GetHashCode()) ^ NoteID.GetHashCode();
        }
    }

    /// <summary>
    /// One NoteHistory entry: the note, the hand it fired on, and when it was added, which
    /// LastTableMinutes uses for its cutoff.
    /// </summary>
    public class NoteHistoryHolder
    {
        public PlayerAtTable PlayerAtTable { get; set; }
        public DateTime TimeAdded { get; set; }
        public NoteDetails Note { get; set; }
        public Hand Hand { get; set; }
    }
}
