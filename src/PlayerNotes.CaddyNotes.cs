/*
 * Constructs PlayerNotes and returns player note lists. The constructor prepares the table-note
 * store, starts the Cleanup thread and creates a NoteCache whose loaded event is forwarded to
 * subscribers of playerNotesLoaded. Both GetCaddyNotes and GetCaddyNotesImmediately let session
 * notes take precedence, trying the table name as given and then with a parenthesised suffix
 * stripped. Otherwise they ask NoteCache for the player's notes from a matching Hm2Postgre
 * database. They differ in culture handling and in the final flag passed to GetPlayerNotes.
 */
using RennoRio.Business;
using System.Threading;
using System.Collections.Generic;
using System;
using RennoRio.Business.Database;
using System.Linq;

namespace NoteCaddy.Business
{
    public partial class PlayerNotes
    {
        /// <summary>
        /// Adds and removes handlers without a lock. Each pass works from a snapshot, and
        /// CompareExchange stores the result only if the field still holds that snapshot, otherwise
        /// it retries with the newer value, so concurrent subscriptions are not lost.
        /// </summary>
        public event EventHandler<PlayerNotesLoadedEventArgs> playerNotesLoaded
        {
            add
            {
                EventHandler<PlayerNotesLoadedEventArgs> current = playerNotesUpdatedHandler;
                EventHandler<PlayerNotesLoadedEventArgs> previous;
                do
                {
                    previous = current;
                    var combined = (EventHandler<PlayerNotesLoadedEventArgs>)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref playerNotesUpdatedHandler, combined, previous);
                } while (current != previous);
            }
            remove
            {
                EventHandler<PlayerNotesLoadedEventArgs> current = playerNotesUpdatedHandler;
                EventHandler<PlayerNotesLoadedEventArgs> previous;
                do
                {
                    previous = current;
                    var reduced = (EventHandler<PlayerNotesLoadedEventArgs>)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref playerNotesUpdatedHandler, reduced, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// The lock and list are assigned before the Cleanup thread starts, because Cleanup uses
        /// both from its first pruning pass.
        /// </summary>
        public PlayerNotes(CaddyModel model)
        {
            this.model = model;
            this.playerTableNoteLock = new object();
            this.playerTableNotes = new List<PlayerTableNote>();
            Thread thread = new Thread(new ThreadStart(Cleanup));
            thread.Start();

            NoteCache = new NoteCache(model);
            NoteCache.playerNotesLoaded += NoteCache_playerNotesLoaded;
        }

        /// <summary>
        /// Passes an empty table name, so session-note lookups use the key "" and NoteCache
        /// receives "" as tableName.
        /// </summary>
        public List<NoteDetails> GetCaddyNotes(string databaseName, int playerID, string pokerGameType, int numberOfPlayers, string tourneyNumber, bool isImmediate,
            bool isCritical, bool isAllowHoldem, bool isAllowOmaha, int averageStackSize, int upperLimit)
        {
            return GetCaddyNotes(databaseName, playerID, pokerGameType, numberOfPlayers, tourneyNumber, isImmediate,
                isCritical, isAllowHoldem, isAllowOmaha, averageStackSize, upperLimit, "");
        }

        public List<NoteDetails> GetCaddyNotes(string databaseName, int playerID, string pokerGameType, int numberOfPlayers, string tourneyNumber, bool isImmediate,
            bool isCritical, bool isAllowHoldem, bool isAllowOmaha, int averageStackSize, int upperLimit, string tableName)
        {
            var currentCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                // Strips a parenthesised suffix: "Table 1 (0.50)" becomes "Table 1". A name with
                // no '(' or one that starts with '(' is used unchanged.
                string tableWithoutBigBlind = tableName;
                if (tableName.IndexOf("(") > 0)
                    tableWithoutBigBlind = tableName.Substring(0, tableName.IndexOf("(")).Trim();

                // When session notes are enabled and this table has a state other than "All
                // Notes", session notes replace database notes entirely. The exact table name is
                // checked before the stripped one.
                if (model.Settings.IsUseSessionNotes && model.SessionNotes.TableSessionStates.ContainsKey(tableName) &&
                    model.SessionNotes.TableSessionStates[tableName] != "All Notes")
                    {
                        return model.SessionNotes.GetPlayerSessionNotes(playerID, tableName);
                    }
                if (model.Settings.IsUseSessionNotes && model.SessionNotes.TableSessionStates.ContainsKey(tableWithoutBigBlind) &&
                    model.SessionNotes.TableSessionStates[tableWithoutBigBlind] != "All Notes")
                    {
                        return model.SessionNotes.GetPlayerSessionNotes(playerID, tableWithoutBigBlind);
                    }

                // There is no catch here: an unknown database name makes First throw to the
                // caller, while finally still restores the culture.
                var db = model.Databases.First(d => d.Name.ToLower() == databaseName.ToLower());
                if (db.GetType() != typeof(Hm2Postgre))
                    return new List<NoteDetails>();
                return NoteCache.GetPlayerNotes(playerID, db, pokerGameType, numberOfPlayers, tourneyNumber, isImmediate,
                    isCritical, isAllowHoldem, isAllowOmaha, averageStackSize, upperLimit, tableName, false);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = currentCulture;
            }

        }

        /// <summary>
        /// Performs the same lookup as GetCaddyNotes but keeps the caller's culture and has no
        /// try/finally. It passes true instead of false as the last GetPlayerNotes argument.
        /// </summary>
        public List<NoteDetails> GetCaddyNotesImmediately(string databaseName, int playerID, string pokerGameType, int numberOfPlayers, string tourneyNumber, bool isImmediate,
            bool isCritical, bool isAllowHoldem, bool isAllowOmaha, int averageStackSize, int upperLimit, string tableName)
        {
            if (model.Settings.IsUseSessionNotes && model.SessionNotes.TableSessionStates.ContainsKey(tableName) &&
               model.SessionNotes.TableSessionStates[tableName] != "All Notes")
                return model.SessionNotes.GetPlayerSessionNotes(playerID, tableName);
            string tableWithoutBigBlind = tableName.IndexOf("(") > 0 ? tableName.Substring(0, tableName.IndexOf("(")).Trim() : tableName;
            if (model.Settings.IsUseSessionNotes && model.SessionNotes.TableSessionStates.ContainsKey(tableWithoutBigBlind) &&
               model.SessionNotes.TableSessionStates[tableWithoutBigBlind] != "All Notes")
                return model.SessionNotes.GetPlayerSessionNotes(playerID, tableWithoutBigBlind);

            var db = model.Databases.First(d => d.Name.ToLower() == databaseName.ToLower());
            if (db.GetType() != typeof(Hm2Postgre))
                return new List<NoteDetails>();
            return NoteCache.GetPlayerNotes(playerID, db, pokerGameType, numberOfPlayers, tourneyNumber, isImmediate,
                isCritical, isAllowHoldem, isAllowOmaha, averageStackSize, upperLimit, tableName, true);
        }


        /// <summary>
        /// Set by the constructor, which subscribes to that instance's playerNotesLoaded event.
        /// </summary>
        public NoteCache NoteCache { get; set; }
    }
}
