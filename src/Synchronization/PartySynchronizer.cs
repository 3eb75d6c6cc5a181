/*
 * Merges players with a plain-text notes file that the constructor loads once into pNotes.
 * AddNoteFilePlayers copies each entry's text onto the matching player, fetching names not yet in
 * the list from the first database that returns them, and PersistNoteFile replaces the given
 * players' entries with text built from their FileNotes before saving. The format stores no colour
 * or timestamp, so ClientNotes only ever gets Text here.
 */
using System.Collections.Generic;
using System.Linq;
using RennoRio.Business;
using RennoRio.Business.Database;

namespace NoteCaddy.Business.Synchronization
{
    public class PartySynchronizer : NoteSynchronizer
    {
        private PartyNotes pNotes;

        public PartySynchronizer(List<AbstractPostgre> databases, string notesFile, bool isConsolidatePt3Notes, List<string> groupings, bool isShowPercentages, bool isOrder, bool isLogging, bool isSeparateGroupsWithSpace,
            bool isCaddyToClient, bool isClientToManual, bool isManualToClient)
            : base(databases, notesFile, isConsolidatePt3Notes, groupings, isOrder, isShowPercentages, isLogging, isSeparateGroupsWithSpace, isCaddyToClient, isClientToManual, isManualToClient)
        {
            site = Sites.Party;
            pNotes = PartyNotes.LoadFile(notesFile);
        }

        protected override List<Player> AddNoteFilePlayers(List<Player> dbPlayers)
        {
            foreach (var note in pNotes.Notes)
            {
                // Names are compared exactly and case-sensitively; with no match the databases are
                // tried in order and the first non-null player is taken, else the entry is not
                // merged.
                if (dbPlayers.Where(l => l.Name == note.Player).Count() == 0)
                {
                    foreach (AbstractPostgre database in databases)
                    {
                        Player player = GlobalController.PlayerLibrary.GetPlayer(note.Player, Sites.Party, database);
                        if (player != null)
                        {
                            player.ClientNotes = new ClientNotes {Text = note.Note };
                            dbPlayers.Add(player);
                            break;
                        }
                    }
                }
                else
                {
                    // First match only; a later file entry for the same name overwrites an earlier
                    // one.
                    Player player = dbPlayers.First(l => l.Name == note.Player);
                    player.ClientNotes = new ClientNotes {Text = note.Note };
                }
            }
            foreach (var player in dbPlayers.Where(d => d.ClientNotes == null))
            {
                // Gives every player without a file entry a non-null ClientNotes with empty text.
                player.ClientNotes = new ClientNotes {  Text = "" };
            }
            return dbPlayers;
        }

        protected override void PersistNoteFile(List<Player> players)
        {
            pNotes.Notes.RemoveAll(n => players.Any(p => p.Name == n.Player)); // notes on players in no database stay
            foreach (Player player in players)
            {
                PartyNotes.PNote note = new PartyNotes.PNote
                {
                    Player = player.Name,
                    Note = "",
                };
                foreach (NoteDetails noteDetails in player.FileNotes.OrderByPrefix())
                {
                    if (isShowPercentages)
                    {
                        noteDetails.ShowPercentage = true;
                    }
                    // Details are joined with CRLF; SaveFile trims the note, so the CRLF after the
                    // last detail is not written.
                    note.Note += noteDetails + "\r\n";
                }
                // Added even when empty, unlike the other synchronizers, so every given player
                // ends up in the file, e.g. as "name~>".
                pNotes.Notes.Add(note);
            }
            pNotes.SaveFile(notesFile);
        }

    }
}
