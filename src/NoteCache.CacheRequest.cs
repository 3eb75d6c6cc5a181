/*
 * Builds the notes shown for one requested player and caches them. The player is fetched by the
 * absolute requested id from db through PlayerLibrary, and his stats are reloaded when
 * CacheManager flags his name. The request is turned into a game type, game size and table type,
 * and the player's DbNotes then pass through successive filters: critical, licence, game type,
 * size, table type and player count. The result goes to SetCompositeNotes and is stored in
 * cachedPlayersEx under the request's short string, under lockObj. The progress field records the
 * step last reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using RennoRio.Business;
using RennoRio.Business.Database;

namespace NoteCaddy.Business
{
    public partial class NoteCache
    {
        private void ExecuteCacheRequest(CacheRequest requestedPlayer)
        {
            // The sign of the requested id is dropped for the lookup, so -42 and 42 both load
            // player 42. The request itself keeps its sign until the end of the method.
            int playerID = Math.Abs(requestedPlayer.PlayerID);

            Player player = GlobalController.PlayerLibrary.GetPlayer(playerID, db);

            // This starts as the player's own list. The first loop below changes flags on his
            // cached NoteDetails objects, while every filter builds a new list.
            List<NoteDetails> matchingNotes = player.DbNotes;

            // Stats are reloaded, across all databases, only for names listed in
            // PlayersForRefresh.
            if (CacheManager.PlayersForRefresh.Contains(player.Name))
            {
                List<PlayerStats> playerStats = player.GetAllStats();
                CacheManager.AddPlayerStats(player.Name, playerStats);
            }

            // golden filters
            GameTypes gameType = GameTypes.Holdem;
            // The defaults are Hold'em, six-max and cash; the checks below override each one.
            GameSizes gameSize = GameSizes.SixMax;
            TableTypes tableType = TableTypes.Cash;

            // Any game type containing "omaha" in any case, such as "PLO Omaha", becomes Omaha;
            // every other text stays Hold'em.
            if (requestedPlayer.PokerGameType.ToLower().Contains("omaha"))
            {
                gameType = GameTypes.Omaha;
            }

            // Sizes: 0 players with a 0 stack gives six-max and sets the stack to -1; 0 players
            // with a stack gives multi-table; more than 6 gives full ring, so 9 is full ring;
            // exactly 2 gives heads-up. Any other count, such as 1, 3 to 6 or -1, stays six-max.
            if (requestedPlayer.NumberOfPlayers == 0 && requestedPlayer.AverageStackSize == 0)
            {
                gameSize = GameSizes.SixMax;
                // This writes into the request object itself, which is why the log below shows -1.
                requestedPlayer.AverageStackSize = -1;
            }
            else if (requestedPlayer.NumberOfPlayers == 0)
            {
                gameSize = GameSizes.MultiTable;
            }
            else if (requestedPlayer.NumberOfPlayers > 6)
            {
                gameSize = GameSizes.FullRing;
            }
            else if (requestedPlayer.NumberOfPlayers == 2)
            {
                gameSize = GameSizes.HeadsUp;
            }

            // Any non-empty tourney number, "-1" included, makes the table type tournament.
            if (!String.IsNullOrEmpty(requestedPlayer.TourneyNumber))
            {
                tableType = TableTypes.Tournament;
            }

            if (GlobalController.IsLogging)
            {
                Logger.WriteLog("Cache request for player:" + player.Name + "\r\nIs critial:" + requestedPlayer.IsCritical + "\r\ngame type:" + gameType + "\r\ngame size:" + gameSize + "\r\ntournament:" + requestedPlayer.TourneyNumber + "\r\naverage stack size:" + requestedPlayer.AverageStackSize + "\r\nnumber of players:" + requestedPlayer.NumberOfPlayers, false);

                Logger.WriteLog("raw count: " + matchingNotes.Count, false);

                foreach (NoteDetails note in matchingNotes)
                {
                    Logger.WriteLog("found: " + note.ToString() + " gametype: " + note.GameType + " game size: " + note.GameSize + " table type: " + note.TableType, false);
                }
            }

            // progress tracks the step reached; the catch further down labels its message with
            // step 23.
            progress = 6;
            Logger.WriteLog("after sort and chop: " + matchingNotes.Count, false);


            foreach (NoteDetails matchingNote in matchingNotes)
            {
                matchingNote.ShowPercentage = model.Settings.IsShowPercentage;
                progress = 10;

                matchingNote.ShowPrefix = true;
                progress = 11;

                matchingNote.ShowOpportunities = matchingNote.Definition.IsShowOpportunities;
                progress = 12;
            }

            if (requestedPlayer.IsCritical)
            {
                progress = 13;
                // A critical request keeps only critical notes, and this can leave the list empty.
                matchingNotes = new List<NoteDetails>(matchingNotes.Where(n => n.IsCritical));
                progress = 14;
            }

            Logger.WriteLog("after removal of non critical: " + matchingNotes.Count, false);

            if (!requestedPlayer.IsAllowHoldem)
            {
                progress = 15;
                // Without Hold'em permission, a Hold'em note stays only if In finds its
                // definition's ID text among model.FreeDefinitions.
                matchingNotes = new List<NoteDetails>(matchingNotes.Where(n => n.GameType != GameTypes.Holdem || n.Definition.ID.ToString().In(model.FreeDefinitions.ToArray())));
                progress = 16;
            }

            Logger.WriteLog("after holdem license check: " + matchingNotes.Count, false);

            if (!requestedPlayer.IsAllowOmaha)
            {
                progress = 17;
                matchingNotes = new List<NoteDetails>(matchingNotes.Where(n => n.GameType != GameTypes.Omaha || n.Definition.ID.ToString().In(model.FreeDefinitions.ToArray())));
                progress = 18;
            }

            Logger.WriteLog("after omaha license check: " + matchingNotes.Count, false);

            // A game type of "-1" turns this check off, and composite definitions always pass.
            // This line always builds a new list, so the cache never holds the player's DbNotes
            // list itself.
            matchingNotes = new List<NoteDetails>(matchingNotes.Where(n => requestedPlayer.PokerGameType == "-1" || n.GameType == gameType || n.Definition.IsComposite));
            progress = 19;

            Logger.WriteLog("after game type check: " + matchingNotes.Count, false);

            // When the size filter would remove every note, the earlier list is kept. A heads-up
            // request for a player with only full-ring notes therefore keeps those notes, while -1
            // players lets every note pass.
            List<NoteDetails> matches = new List<NoteDetails>(matchingNotes.Where(n => n.GameSize == gameSize || requestedPlayer.NumberOfPlayers == -1 || n.GameSize == GameSizes.MultiTable || gameSize == GameSizes.MultiTable || n.Definition.IsComposite));
            if (matches.Count > 0)
            {
                matchingNotes = matches;
            }
            progress = 20;

            Logger.WriteLog("after game size heck: " + matchingNotes.Count, false);

            // The table-type filter has the same fallback to the earlier list, and a tourney
            // number of "-1" lets every note pass.
            matches = new List<NoteDetails>(matchingNotes.Where(n => n.TableType == tableType || requestedPlayer.TourneyNumber == "-1" || n.Definition.IsComposite));
            if (matches.Count > 0)
            {
                matchingNotes = matches;
            }
            Logger.WriteLog("after tournament check: " + matchingNotes.Count, false);

            
            progress = 21;

            Logger.WriteLog("after average stack size check: " + matchingNotes.Count, false);

            // A range bound of 0 means no bound, and a request with 0 players passes every note. A
            // note for 3 to 6 players is dropped for a 9-player request. These two filters have no
            // fallback, so they can empty the list.
            matchingNotes = new List<NoteDetails>(matchingNotes.Where(n => n.MinimumPlayerRange == 0 || requestedPlayer.NumberOfPlayers == 0 || n.MinimumPlayerRange <= requestedPlayer.NumberOfPlayers || n.Definition.IsComposite));
            matchingNotes = new List<NoteDetails>(matchingNotes.Where(n => n.MaximumPlayerRange == 0 || requestedPlayer.NumberOfPlayers == 0 || n.MaximumPlayerRange >= requestedPlayer.NumberOfPlayers || n.Definition.IsComposite));

            progress = 22;

            
            Logger.WriteLog("after number of players check: " + matchingNotes.Count, false);

            Logger.WriteLog("after sort: " + matchingNotes.Count, false);
            // The display flags are set again on the notes that survived.
            foreach (NoteDetails matchingNote in matchingNotes)
            {
                matchingNote.ShowPercentage = model.Settings.IsShowPercentage;
                matchingNote.ShowPrefix = true;
                matchingNote.ShowOpportunities = matchingNote.Definition.IsShowOpportunities;
            }

            progress = 23;

            try
            {
                
                foreach (NoteDetails mn in matchingNotes)
                {
                    Logger.WriteLog("queuing: " + mn.ToString(),false);
                }
                

                string noteLog = "";
                // Its log output is not used. An exception here is logged, and the list is still
                // cached as it stands.
                SetCompositeNotes(player, matchingNotes, model, out noteLog, "", null);
            }
            catch (Exception ex)
            {
                Logger.WriteError("Error in 23: " + ex.Message);
                Logger.WriteLog("Error in 23: " + ex.Message, false);
            }

            progress = 24;

            // lockObj guards cachedPlayersEx. Remove on a missing key does nothing, so the Add
            // that follows always replaces any earlier entry for the same short string.
            lock (lockObj)
            {
                cachedPlayersEx.Remove(requestedPlayer.ToShortString());
                cachedPlayersEx.Add(requestedPlayer.ToShortString(), matchingNotes);
                Logger.WriteLog("adding: " + requestedPlayer.ToShortString() + " - " + matchingNotes.Count + " notes",false);
            }
            
            progress = 25;
            // The event fires once per requested id value, only with a handler attached and only
            // if the player has DbNotes before filtering. The id still has its original sign here,
            // so -42 and 42 are announced separately.
            if (!announcedPlayers.Contains(requestedPlayer.PlayerID) && playerNotesLoaded != null && player.DbNotes.Count > 0)
            {
                playerNotesLoaded(this,new PlayerNotesLoadedEventArgs() { PlayerID = requestedPlayer.PlayerID, PlayerName = player.Name});
                announcedPlayers.Add(requestedPlayer.PlayerID);
            }
            
            progress = 26;
            // The request's id is made positive only after it has been used for the announcement.
            requestedPlayer.PlayerID = Math.Abs(requestedPlayer.PlayerID);
            Logger.WriteLog("pulled notes for player: " + player.Name + " (" + playerID + ") count: " + player.DbNotes.Count, false);
        }
    }
}
