/*
 * Synchronizes player notes between the player databases and one client's notes file, which the
 * constructor loads once into ogNotes. AddNoteFilePlayers copies each file entry's colour class,
 * text and timestamp onto the matching player's ClientNotes, pulling names not yet in the list
 * from the first database that returns them, then gives every remaining player empty defaults.
 * PersistNoteFile swaps the given players' file entries for fresh ones built from their FileNotes
 * and saves the whole list, so entries for other players are written back as loaded.
 */
using System;

using System.Collections.Generic;
using System.Linq;
using RennoRio.Business;
using RennoRio.Business.Database;

namespace NoteCaddy.Business.Synchronization
{
    public class OnGameSynchronizer : NoteSynchronizer
    {
        private OnGameNotes ogNotes;

        public OnGameSynchronizer(List<RennoRio.Business.Database.AbstractPostgre> databases, string notesFile, bool isConsolidatePt3Notes, List<string> groupings, bool isShowPercentages, bool isOrder, bool isLogging, bool isSeparateGroupsWithSpace,
           bool isCaddyToClient, bool isClientToManual, bool isManualToClient)
            : base(databases, notesFile, isConsolidatePt3Notes, groupings, isOrder, isShowPercentages, isLogging, isSeparateGroupsWithSpace, isCaddyToClient, isClientToManual, isManualToClient)
        {
            site = Sites.OnGame;
            ogNotes = OnGameNotes.LoadFile(notesFile);
        }

        protected override List<Player> AddNoteFilePlayers(List<Player> dbPlayers)
        {
            foreach (OnGamePlayer ogp in ogNotes.Players)
            {
                // Name not in the list yet: the databases are tried in order and the first
                // non-null player is added; if none knows the name, the entry is not merged and
                // lives on only in ogNotes.
                if (dbPlayers.Where(l => l.Name == ogp.Name).Count() == 0)
                {
                    foreach (AbstractPostgre database in databases)
                    {
                        Player player = GlobalController.PlayerLibrary.GetPlayer(ogp.Name, Sites.OnGame, database);
                        if (player != null)
                        {
                            player.ClientNotes = new ClientNotes { ColorCode = ogp.Class, Text = ogp.Notes, TimeStamp = ogp.TimeStamp };
                            dbPlayers.Add(player);
                            break;
                        }
                    }
                }
                else
                {                   
                        // First match only, so duplicate list entries after it keep their old
                        // ClientNotes, and a later file entry with the same name overwrites an
                        // earlier one.
                        Player player = dbPlayers.First(l => l.Name == ogp.Name);
                        player.ClientNotes = new ClientNotes { ColorCode = ogp.Class, Text = ogp.Notes, TimeStamp = ogp.TimeStamp };
                }
            }

            // Defaults for players absent from the file; class "0" with empty text is exactly the
            // case PersistNoteFile leaves out of the file.
            foreach (var player in dbPlayers.Where(d => d.ClientNotes == null))
            {
                player.ClientNotes = new ClientNotes { ColorCode = "0", Text = "", TimeStamp = "1316102097703" };
            }
            return dbPlayers;
        }

        protected override void PersistNoteFile(List<Player> players)
        {
            ogNotes.Players.RemoveAll(n => players.Any(p => p.Name == n.Name)); // notes on players in no database stay
            foreach (Player player in players)
            {
                OnGamePlayer ogPlayer = new OnGamePlayer
                {
                    Name = player.Name,
                    Class = player.ClientNotes.ColorCode,
                    Notes = "",
                    TimeStamp = player.ClientNotes.TimeStamp,
                };
                foreach (NoteDetails note in player.FileNotes.OrderByPrefix())
                {
                    if (isShowPercentages)
                    {
                        note.ShowPercentage = true;
                    }
                    // The literal is a backslash followed by n, two characters rather than a
                    // newline, so lines are stored joined by that escape and the last line keeps
                    // one too.
                    ogPlayer.Notes += note + "\\n";
                }
                // Dropped only when the text is empty and the class is "0"; e.g. class "2" with no
                // details is still written so the colour survives.
                if (ogPlayer.Notes != "" || ogPlayer.Class != "0")
                {
                    ogNotes.Players.Add(ogPlayer);
                }
            }
            ogNotes.SaveFile(notesFile);
        }

    }

   
}
