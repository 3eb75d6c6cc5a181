/*
 * Connects the XML notes model to the base synchronizer: the constructor loads it once into
 * psNotes, AddNoteFilePlayers copies each note's label, text and update stamp onto the matching
 * player's ClientNotes, and PersistNoteFile replaces the given players' notes with ones built from
 * their FileNotes and saves the file. Label "-1" marks a player without a label; players missing
 * from the file get it, and a note with that label and no text is not written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RennoRio.Business;
using RennoRio.Business.Database;

namespace NoteCaddy.Business.Synchronization
{
    public class StarsSynchronizer : NoteSynchronizer
    {
        private PokerStarsNotes psNotes;

        public StarsSynchronizer(List<AbstractPostgre> databases, string notesFile, bool isConsolidatePt3Notes, List<string> groupings, bool isShowPercentages, bool isOrder, bool isLogging, bool isSeparateGroupsWithSpace,
            bool isCaddyToClient, bool isClientToManual, bool isManualToClient)
            : base(databases, notesFile, isConsolidatePt3Notes, groupings, isOrder, isShowPercentages, isLogging, isSeparateGroupsWithSpace, isCaddyToClient, isClientToManual, isManualToClient)
        {
            site = Sites.PokerStars;
            psNotes = PokerStarsNotes.LoadFile(notesFile);
        }

        protected override List<Player> AddNoteFilePlayers(List<Player> dbPlayers)
        {
            foreach (PokerStarsNotes.note note in psNotes.notes)
            {
                // Name not in the list yet: the databases are tried in order and the first
                // non-null player is added; if none returns one, the note stays only in psNotes.
                if (dbPlayers.Where(l => l.Name == note.player).Count() == 0)
                {
                    foreach (AbstractPostgre database in databases)
                    {
                        Player player = GlobalController.PlayerLibrary.GetPlayer(note.player, Sites.PokerStars, database);
                        if (player != null)
                        {
                            player.ClientNotes = new ClientNotes {ColorCode = note.label, Text = note.Note, TimeStamp = note.update };
                            dbPlayers.Add(player);
                            break;
                        }
                    }
                }
                else
                {
                    // First match only; a later note for the same name overwrites an earlier one.
                    Player player = dbPlayers.First(l => l.Name == note.player);
                    player.ClientNotes = new ClientNotes { ColorCode = note.label, Text = note.Note };
                }
            }
            foreach (var player in dbPlayers.Where(d => d.ClientNotes == null))
            {
                // Players missing from the file get label "-1" and no text, so nothing is written
                // for them unless their FileNotes add text.
                player.ClientNotes = new ClientNotes { ColorCode = "-1", Text = "" };
            }
            return dbPlayers;
        }

        protected override void PersistNoteFile(List<Player> players)
        {
            Logger.WriteLog("Saving stars note file");
            psNotes.notes.RemoveAll(n => players.Any(p => p.Name == n.player)); // notes on players in no database stay
            foreach (Player player in players)
            {
                // A failure for one player, e.g. a null ClientNotes or FileNotes, is logged and
                // the loop moves on; that player's old note was already removed above, so they end
                // up with no entry.
                try
                {
                    PokerStarsNotes.note note = new PokerStarsNotes.note
                    {
                        player = player.Name,
                        label = player.ClientNotes.ColorCode,
                        Note = "",
                        update = "1",
                    };
                    foreach (NoteDetails noteDetails in player.FileNotes.OrderByPrefix())
                    {
                        if (isShowPercentages)
                        {
                            noteDetails.ShowPercentage = true;
                        }
                        // Lines are joined with CRLF and the last one keeps its CRLF, since
                        // nothing here trims; SaveFile escapes the text.
                        note.Note += noteDetails + "\r\n";
                    }
                    // A note with label "-1" but some text is still kept, and SaveFile writes it
                    // because "-1" parses as an integer.
                    if (note.Note != "" || note.label != "-1") // -1: no label
                    {
                        psNotes.notes.Add(note);
                    }
                }
                catch(Exception ex)
                {
                    Logger.WriteError("Error synchronizing player: " + player.Name + " " + ex.Message);
                }
            }
            psNotes.SaveFile(notesFile);
        }
    }
}
