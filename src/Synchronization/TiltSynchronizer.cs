/*
 * Synchronizes player notes with a client notes file that the constructor loads once into
 * ftpNotes. AddNoteFilePlayers copies each note's colour index and text onto the matching player,
 * fetching names not yet in the list from the first database that returns them, and
 * PersistNoteFile rebuilds the given players' notes from FileNotes, drops the empty ones and
 * saves. Colour "7" is the default for players without a note, and a null colour read from the
 * file becomes "-1".
 */
using System.Collections.Generic;
using System.Linq;
using RennoRio.Business;
using RennoRio.Business.Database;

namespace NoteCaddy.Business.Synchronization
{
    public class TiltSynchronizer : NoteSynchronizer
    {
        private FullTiltNotes ftpNotes;

        public TiltSynchronizer(List<AbstractPostgre> databases, string notesFile, bool isConsolidatePt3Notes, List<string> groupings, bool isShowPercentages, bool isOrder, bool isLogging, bool isSeparateGroupsWithSpace,
           bool isCaddyToClient, bool isClientToManual, bool isManualToClient)
            : base(databases, notesFile, isConsolidatePt3Notes, groupings, isOrder, isShowPercentages, isLogging, isSeparateGroupsWithSpace, isCaddyToClient, isClientToManual, isManualToClient)
        {
            site = Sites.FullTilt;
            ftpNotes = FullTiltNotes.LoadFile(notesFile);
        }

        protected override List<Player> AddNoteFilePlayers(List<Player> dbPlayers)
        {
            foreach (FullTiltNotes.NOTE note in ftpNotes.NOTES)
            {
                // The databases are tried in order and the first non-null player is added; if none
                // returns one, the note stays only in ftpNotes.
                if (dbPlayers.Where(l => l.Name == note.PlayerId).Count() == 0)
                {
                    foreach (AbstractPostgre database in databases)
                    {
                        Player player = GlobalController.PlayerLibrary.GetPlayer(note.PlayerId, Sites.FullTilt, database);
                        if (player != null)
                        {
                            // A null ColourIx becomes "-1", which is not the "7" default, so that
                            // player's note is written back on save even with empty text.
                            player.ClientNotes = new ClientNotes { ColorCode = note.ColourIx??("-1"), Text = note.Text };
                            dbPlayers.Add(player);
                            break;
                        }
                    }
                }
                else
                {
                    // First match only; a later note for the same name overwrites an earlier one.
                    Player player = dbPlayers.First(l => l.Name == note.PlayerId);
                    player.ClientNotes = new ClientNotes { ColorCode = note.ColourIx??("-1"), Text = note.Text };
                }
            }
            foreach (var player in dbPlayers.Where(d => d.ClientNotes == null))
            {
                Logger.WriteLog("Inserting new note entry for player: " + player.Name);
                // Colour "7" with empty text is the combination PersistNoteFile leaves out of the
                // file.
                player.ClientNotes = new ClientNotes { ColorCode = "7", Text = "" };
            }
            return dbPlayers;
        }

        protected override void PersistNoteFile(List<Player> players)
        {
            ftpNotes.NOTES.RemoveAll(n => players.Any(p => p.Name == n.PlayerId)); // notes on players in no database stay
            foreach (Player player in players)
            {
                FullTiltNotes.NOTE note = new FullTiltNotes.NOTE
                {
                    PlayerId = player.Name,
                    ColourIx = player.ClientNotes.ColorCode,
                    Text = ""
                };
                foreach (NoteDetails noteDetails in player.FileNotes.OrderByPrefix())
                {
                    if (isShowPercentages)
                    {
                        noteDetails.ShowPercentage = true;
                    }
                    // Details are joined with CRLF and the last one keeps its CRLF.
                    note.Text += noteDetails + "\r\n";
                }
                // Kept unless the text is empty and the colour is "7"; e.g. colour "3" with no
                // details is still written so the colour survives.
                if (note.Text != "" || note.ColourIx != "7")
                {
                    ftpNotes.NOTES.Add(note);
                }
            }
            ftpNotes.SaveFile(notesFile);
        }
    }
}
