/*
 * Serves per-player data: badges read from NoteCache's badge cache, hand histories fetched from a
 * Hm2Postgre database, and a short-lived store of the last note set for each player at each table.
 * GetPlayerBadges and GetLastPlayerTableNote switch the thread culture to en-US and restore it in
 * finally. The table-note list is shared by SetLastPlayerTableNote, GetLastPlayerTableNote and the
 * Cleanup thread, and each of them touches it only under playerTableNoteLock. Cleanup loops until
 * the application closes, pruning entries older than a minute.
 */
namespace NoteCaddy.Business
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using RennoRio.Business;
    using RennoRio.Business.Database;
    using System.ComponentModel;

    public partial class PlayerNotes
    {
        /// <summary>
        /// Looks up badges by the key playerID, tab, tableName, tab, prefix; for example 42, "Table
        /// 1" and "X" give "42\tTable 1\tX". A cache hit is used directly. A miss with an empty
        /// tableName issues the request and waits for the cache to fill. A miss with a non-empty
        /// tableName leaves the result empty without waiting. Any exception yields an empty list.
        /// </summary>
        public List<Badge> GetPlayerBadges(string databaseName, int playerID, string pokerGameType, int numberOfPlayers, int averageStackSize, string tourneyNumber, bool isAllowHoldem, bool isAllowOmaha, string tableName, string prefix)
        {
            List<Badge> result = new List<Badge>();
            // Saved so finally can restore the caller's culture on every exit, including the
            // timeout return and the catch path.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                result = new List<Badge>();

                CacheRequest request = new CacheRequest { IsAllowHoldem = isAllowHoldem, IsAllowOmaha = isAllowOmaha, NumberOfPlayers = numberOfPlayers, PlayerID = playerID, PokerGameType = pokerGameType, TourneyNumber = tourneyNumber, TableName = tableName, Prefix = prefix };
                if (this.NoteCache.CachedBadges.ContainsKey(playerID.ToString() + "\t" + tableName + "\t" + prefix))
                {
                    result = this.NoteCache.CachedBadges[playerID.ToString() + "\t" + tableName + "\t" + prefix];
                }
                else if (tableName == "")
                {
                    this.NoteCache.ExecuteBadgeRequest(request);
                    DateTime now = DateTime.Now;
                    // Polls every 10 ms until the key appears in CachedBadges. After about one
                    // second it gives up with an empty list, and on that path the request is never
                    // added to RequestedBadges.
                    while (!this.NoteCache.CachedBadges.ContainsKey(playerID.ToString() + "\t" + tableName + "\t" + prefix))
                    {
                        System.Threading.Thread.Sleep(10);
                        if ((DateTime.Now - now).TotalMilliseconds > 1000)
                        {
                            return new List<Badge>();
                        }
                    }

                    result = this.NoteCache.CachedBadges[playerID.ToString() + "\t" + tableName + "\t" + prefix];
                }

                // Contains scans the queue, so the same request string is not queued twice while
                // an identical one is still waiting there.
                if (!this.NoteCache.RequestedBadges.Contains(request.ToLongString()))
                {
                    this.NoteCache.RequestedBadges.Enqueue(request.ToLongString());
                }

                // Each badge is logged by its Definition name, or by its ColorDefinition
                // description when Definition is null; a badge with neither is not logged.
                if (GlobalController.IsLogging)
                {
                    Logger.WriteLog("returning badges for player: " + playerID + " prefix: " + prefix, false);
                    foreach (Badge b in result)
                    {
                        if (b.Definition != null)
                        {
                            Logger.WriteLog(b.Definition.Name, false);
                        }
                        else if (b.ColorDefinition != null)
                        {
                            Logger.WriteLog(b.ColorDefinition.Description, false);
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                GlobalController.ErrorOccurred("pulling player badges for hem: " + ex.Message);
                Logger.WriteError("pulling player badges for hem: " + ex.Message);
                Logger.WriteLog("pulling player badges for hem: " + ex.Message, false);
                return new List<Badge>();
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Re-raises NoteCache's loaded event to this object's subscribers, with this object as
        /// sender and the same event args.
        /// </summary>
        private void NoteCache_playerNotesLoaded(object sender, PlayerNotesLoadedEventArgs e)
        {
            if (playerNotesUpdatedHandler != null)
            {
                playerNotesUpdatedHandler.Invoke(this, e);
            }
        }

        /// <summary>
        /// Returns the hand history text of each hand that GetHands returns for the given IDs. A
        /// database name that matches none, compared case-insensitively, makes First throw, and the
        /// catch turns that into an empty list. A database whose runtime type is not exactly
        /// Hm2Postgre also gives an empty list.
        /// </summary>
        public List<string> GetHandHistories(string databaseName, List<int> guiltyHands)
        {
            try
            {
                List<string> result = new List<string>();
                AbstractPostgre db = model.Databases.First(d => d.Name.ToLower() == databaseName.ToLower());
                if (db.GetType() != typeof(Hm2Postgre))
                {
                    return new List<string>();
                }

                // Builds a comma-separated list of absolute hand IDs: [12, -7] becomes "12,7," and
                // then "12,7" once the trailing comma is cut. With no hands the string stays empty
                // and is still passed to GetHands.
                String gids = "";
                foreach (Int32 hand in guiltyHands)
                {
                    gids += Math.Abs(hand) + ",";
                }

                if (gids.Length > 1)
                {
                    gids = gids.Substring(0, gids.Length - 1);
                }

                var hands = db.GetHands(gids, "", "", "");
                foreach(var dataHand in hands)
                {
                    result.Add(dataHand.HandHistory);
                }

                return result;
                
            }
            catch (Exception ex)
            {
                Logger.WriteError("exception pulling hand histories " + ex.Message);
                GlobalController.ErrorOccurred("exception pulling hand histories " + ex.Message);
                return new List<string>();
            }
        }

        /// <summary>
        /// Keeps one entry per player and table pair: an existing entry is removed before the new
        /// one is added with the current time. That also restarts its one-minute lifetime in
        /// Cleanup. Exceptions are reported rather than thrown.
        /// </summary>
        public void SetLastPlayerTableNote(string playerName, string tableName, string note)
        {
            try
            {
                lock (playerTableNoteLock)
                {
                    if (playerTableNotes.Where(p => p.PlayerName == playerName && p.TableName == tableName).Count() > 0)
                    {
                        var oldNote = playerTableNotes.Where(p => p.PlayerName == playerName && p.TableName == tableName).First();
                        playerTableNotes.Remove(oldNote);
                    }
                    playerTableNotes.Add(new PlayerTableNote { PlayerName = playerName, TableName = tableName, Note = note, TimeAdded = DateTime.Now });
                }
            }
            catch(Exception ex)
            {
                GlobalController.ErrorOccurred("setting last player table note: " + ex.Message);
            }
        }


        /// <summary>
        /// Returns the stored note for the pair. It returns an empty string when none is stored,
        /// when Cleanup has already pruned it, or when an exception occurs.
        /// </summary>
        public string GetLastPlayerTableNote(string playerName, string tableName)
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                lock (playerTableNoteLock)
                {
                    if (playerTableNotes.Where(p => p.PlayerName == playerName && p.TableName == tableName).Count() > 0)   
                    {
                        return playerTableNotes.Where(p => p.PlayerName == playerName && p.TableName == tableName).First().Note;
                    }
                }
                return "";
            }
            catch(Exception ex)
            {
                GlobalController.ErrorOccurred("pulling last player table note for hem: " + ex.Message);
                return "";
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Runs on the thread the constructor starts. It sleeps in one-second steps so a closing
        /// application is noticed within about a second. Every 30 seconds it removes entries older
        /// than one minute, so a note stays readable for between one minute and roughly 90 seconds.
        /// </summary>
        private void Cleanup()
        {
            while (!GlobalController.IsApplicationClosing)
            {
                for (int i = 0; i < 30; i++)
                {
                    System.Threading.Thread.Sleep(1000);
                    if (GlobalController.IsApplicationClosing)
                    {
                        return;
                    }
                }
                try
                {
                    lock (playerTableNoteLock)
                    {
                        var playersToRemove = playerTableNotes.Where(n => (DateTime.Now - n.TimeAdded).TotalMinutes > 1);
                        // ToArray materialises the matches first, because removing from the list
                        // while the lazy Where still enumerates it would throw.
                        foreach (var plr in playersToRemove.ToArray())
                        {
                            playerTableNotes.Remove(plr);
                        }
                    }
                }
                catch
                {

                }
            }
        }
    }

    /// <summary>
    /// One stored table note. TimeAdded holds the time of the latest SetLastPlayerTableNote call
    /// for this pair and drives expiry in Cleanup.
    /// </summary>
    public class PlayerTableNote
    {
        public string PlayerName { get; set; }
        public string TableName { get; set; }
        public string Note { get; set; }
        public DateTime TimeAdded { get; set; }
    }
}
