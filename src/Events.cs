/*
 * Event-argument types that carry data to listeners: player counts and names, found notes with
 * their hand, file and error reports, colour codes, definition lifecycle changes, note-creation
 * progress, and replayer, wizard, license, stats and table-note requests. The classes only hold
 * values, and none has logic beyond constructors that assign them. Those with private setters are
 * fixed at construction. The rest have public setters, so the raiser or a handler can fill them in
 * afterwards.
 */
using System;
using System.Collections.Generic;
using RennoRio.Business;

namespace NoteCaddy.Business
{
    /// <summary>
    /// Carries the number of players found, set once in the constructor.
    /// </summary>
    public class PlayersFoundEventArgs : EventArgs
    {
        public int PlayersFound { get; private set; }

        public PlayersFoundEventArgs(int playersFound)
        {
            this.PlayersFound = playersFound;
        }
    }

    public class PlayerProcessedEventArgs : EventArgs
    {
        public string PlayerName { get; private set; }

        public PlayerProcessedEventArgs(string playerName)
        {
            this.PlayerName = playerName;
        }
    }

    /// <summary>
    /// Has no constructor, so the raiser sets both name and ID through property assignment.
    /// </summary>
    public class PlayerNotesLoadedEventArgs : EventArgs
    {
        public string PlayerName {get;set;}
        public int PlayerID {get;set;}
    }

    public class NotesFoundEventArgs : EventArgs
    {
        /// <summary>
        /// The list reference is stored as given, so later changes to it by the raiser are visible
        /// to handlers.
        /// </summary>
        public List<NoteDetails> Notes { get; private set; }
        public Hand Hand { get; private set; }

        public NotesFoundEventArgs(List<NoteDetails> notes, Hand hand)
        {
            this.Notes = notes;
            this.Hand = hand;
        }
    }

    public class FileProcessingEventArgs : EventArgs
    {
        public string FileName { get; private set; }

        public FileProcessingEventArgs(string fileName)
        {
            this.FileName = fileName;
        }
    }

    /// <summary>
    /// Shares its simple name with System.IO.ErrorEventArgs, so a file importing both namespaces
    /// must qualify it.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        public string Error { get; set; }
        public Exception Exception { get; set; }

        /// <summary>
        /// The exception comes first and the message second, the reverse of the property order.
        /// </summary>
        public ErrorEventArgs(Exception ex, string error)
        {
            this.Exception = ex;
            this.Error = error;
        }
    }

    /// <summary>
    /// Identifies a player by ID, name and database, together with the colour definition for that
    /// player.
    /// </summary>
    public class ColorCodeArgs : EventArgs
    {
        public int PlayerID { get; set; }
        public string PlayerName { get; set; }
        public string DatabaseName { get; set; }
        public ColorDefinition ColorCode { get; set; }
    }

    /// <summary>
    /// This class and the three that follow have the same shape; only the type tells created,
    /// modified, inactivated and activated apart.
    /// </summary>
    public class DefinitionCreatedArgs : EventArgs
    {
        public ReadDescription Definition { get; set; }

        public DefinitionCreatedArgs(ReadDescription definition)
        {
            this.Definition = definition;
        }
    }
    public class DefinitionModifiedArgs : EventArgs
    {
        public ReadDescription Definition { get; set; }

        public DefinitionModifiedArgs(ReadDescription definition)
        {
            this.Definition = definition;
        }
    }
    public class DefinitionInactivatedArgs : EventArgs
    {
        public ReadDescription Definition { get; set; }

        public DefinitionInactivatedArgs(ReadDescription definition)
        {
            this.Definition = definition;
        }
    }

    public class DefinitionActivatedArgs : EventArgs
    {
        public ReadDescription Definition { get; set; }

        public DefinitionActivatedArgs(ReadDescription definition)
        {
            this.Definition = definition;
        }
    }

    /// <summary>
    /// Counters with public setters and no constructor, so the raiser updates them as processing
    /// goes on.
    /// </summary>
    public class NoteCreationEventArgs : EventArgs
    {
        public int ProcessedHands { get; set; }
        public int TotalHands { get; set; }
        public int NotesCreated { get; set; }
    }

    /// <summary>
    /// Pairs the hand history texts to replay with the note they relate to.
    /// </summary>
    public class ReplayerRequestedEventArgs : EventArgs
    {
        public List<string> HandHistories { get; set; }
        public NoteDetails NoteDetails { get; set; }
    }

    public class LicenseRequestEventArgs : EventArgs
    {
        public string LicenseKey { get; set; }
    }

    public class HM2StatsRequestEventArgs : EventArgs
    {
        public List<HM2Stat> Stats { get; set; }
    }

    /// <summary>
    /// The constructor leaves Player unset and IsCorrect null. IsCorrect is a nullable bool with
    /// three possible states, and both values are meant to be assigned later.
    /// </summary>
    public class WizardRequestEventArgs : EventArgs
    {
        public Hand Hand { get; set; }
        public TablePlayer Player { get; set; }
        public List<NoteDetails> Notes { get; set; }
        public bool? IsCorrect { get; set; }

        public WizardRequestEventArgs(Hand hand, List<NoteDetails> notes)
        {
            this.Hand = hand;
            this.Notes = notes;
        }
    }

    /// <summary>
    /// Ties one note to one player at the named table.
    /// </summary>
    public class PlayerTableNoteEventArgs : EventArgs
    {
        public string TableName { get; set; }
        public NoteDetails Note { get; set; }
        public TablePlayer Player { get; set; }

        public PlayerTableNoteEventArgs(string tableName, NoteDetails note, TablePlayer player)
        {
            this.TableName = tableName;
            this.Note = note;
            this.Player = player;
        }
    }

    /// <summary>
    /// Carries only an ID.
    /// </summary>
    public class AnnounceHeroEventArgs : EventArgs
    {
        public int ID { get; set; }
    }

    /// <summary>
    /// Bundles a hand, one note and a player's name for a report.
    /// </summary>
    public class CaddyReportEventArgs : EventArgs
    {
        public Hand Hand { get; set; }
        public NoteDetails Note { get; set; }
        public string PlayerName { get; set; }

        public CaddyReportEventArgs(Hand hand, NoteDetails note, string playerName)
        {
            this.Hand = hand;
            this.Note = note;
            this.PlayerName = playerName;
        }
    }

    /// <summary>
    /// Carries a note and the table player it concerns.
    /// </summary>
    public class CyborgNoteEventArgs : EventArgs
    {
        public NoteDetails Note { get; set; }
        public TablePlayer TablePlayer { get; set; }

        public CyborgNoteEventArgs(NoteDetails note, TablePlayer player)
        {
            this.Note = note;
            this.TablePlayer = player;
        }
    }
}
