using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using RennoRio.Business.Database;
using RennoRio.Business;

namespace NoteCaddy.Business.Synchronization
{
    public abstract class NoteSynchronizer
    {
        public event EventHandler<PlayersFoundEventArgs> playersFound;
        public event EventHandler<PlayerProcessedEventArgs> playerProcessed;
        public event EventHandler<EventArgs> processingFinished;
        public event EventHandler<ErrorEventArgs> processError;

        protected List<AbstractPostgre> databases;
        protected string notesFile;
        protected bool isConsolidatePt3Notes;
        protected List<string> groupings;
        protected bool isOrder;
        protected bool isLogging;
        protected bool isShowPercentages;
        protected bool isSeparateGroupsWithSpace;
        protected bool isCaddyToClient;
        protected bool isClientToManual;
        protected bool isManualToClient;
        protected Sites site;
        public bool IsCancelled { get; set; }

        public NoteSynchronizer(List<AbstractPostgre> databases, string notesFile, bool isConsolidatePt3Notes, List<string> groupings, bool isOrder, bool isShowPercentages, 
            bool isLogging, bool isSeparateGroupsWithSpace, bool isCaddyToClient, bool isClientToManual, bool isManualToClient)
        {
            this.databases = databases;
            this.notesFile = notesFile;
            this.isConsolidatePt3Notes = isConsolidatePt3Notes;
            this.groupings = groupings;
            this.isOrder = isOrder;
            this.isShowPercentages = isShowPercentages;
            this.isLogging = isLogging;
            this.isSeparateGroupsWithSpace = isSeparateGroupsWithSpace;
            this.isCaddyToClient = isCaddyToClient;
            this.isClientToManual = isClientToManual;
            this.isManualToClient = isManualToClient;
        }

        public void SynchronizeNotes()
        {
            Logger.WriteLog("------------SYNCHRONIZING NOTE FILES------------", false);
            List<Player> players = new List<Player>();

            try
            {
                foreach (AbstractPostgre database in databases)
                {
                    if (IsCancelled) return;
                    GlobalController.PlayerLibrary = new PlayerLibrary();
                    // get a PlayerLibrary for all the players we can find.
                    List<Player> dbPlayers = database.GetPlayersWithNotesBySite(site);

                    foreach (Player player in dbPlayers)
                        if (players.Where(l => l.Name == player.Name).Count() == 0)
                            players.Add(player);

                    Logger.WriteLog("grabbed " + players.Count.ToString() + " players from the database: " + database.Name, false);
                    players = AddNoteFilePlayers(players); // this MUST be in a loop because we aggregate the players into 1 list
                    Logger.WriteLog("after note merge, " + players.Count + " players total");

                    // issue all the players found event.
                    playersFound(this, new PlayersFoundEventArgs(players.Count));

                    foreach (Player player in players)
                    {
                        try
                        {
                            if (IsCancelled) return;
                            Logger.WriteLog("client notes for player: " + player.Name + "\r\n" + player.ClientNotes.Text, false);
                            if (player.ClientNotes.Text == null) player.ClientNotes.Text = ""; // catch new players that don't have notes
                            string[] notes = player.ClientNotes.Text.Split('\n');
                            Logger.WriteLog("FILTERED\r\n--------------------------", false);
                            // then iterate the notes found, filtering their prefixes
                            foreach (string noteEntry in notes)
                            {
                                // get the note details from the text and populate the player
                                NoteDetails nd = NoteDetails.GetDetailsFromText(noteEntry.Trim());
                                nd.Player = player;

                                // filter the note and add it if it is a db-file note
                                if (nd.Prefix == "M" && !noteEntry.Trim().In("", "®", "Â®"))
                                {
                                    if (player.FileNotes == null) player.FileNotes = new List<NoteDetails>();
                                    if (player.FileNotes.Where(n => n.Prefix == "M" && n.Text == nd.Text).Count() == 0) // this last term should prevent duplicate (exact) notes
                                    {
                                        player.FileNotes.Add(nd);
                                        Logger.WriteLog(nd.ToString(),false);
                                    }
                                }
                            }

                            // at this point, the notefiles are loaded into the player and we need to sync the database with the database notes (maunual notes)
                            bool hasConsolidatedNotes = false;

                            foreach (AbstractPostgre db in databases)
                            {
                                Player p = GlobalController.PlayerLibrary.GetPlayer(player.Name, site, db);
                                if (p != null) // player was found in the db
                                {
                                    if (db.GetType() == typeof(Hm2Postgre))
                                        p.ManualNotes = ((Hm2Postgre)db).GetPlayerManualNotes(p.Id);
                                    player.Id = p.Id;

                                    #region CLIENT-TO-MANUAL
                                    // only continue through the synchronization when client-to-manual synch is enabled.
                                    if (isClientToManual) // the client file will overwrite the manual notes on-site
                                        // check the client file notes against the manual db notes and add the client notes if they aren't there
                                        foreach (NoteDetails nd in player.FileNotes.Where(n => n.Prefix == "M")) // the database notes added below keep their prefix
                                        {
                                            string note = nd.Text.Trim();
                                            if (!note.In("", "®")) // it has something in it
                                            {
                                                nd.ShowOpportunities = false;
                                                nd.Prefix = "M";

                                                if (p.DbNotes.Where(d => d.Text.ToLower() == nd.Text.ToLower()).Count() <= 0) // lacking on postgres db
                                                {
                                                    if (db.GetType() == typeof(Hm2Postgre))
                                                    {
                                                        // make sure the manual notes file notes don't exist manual notes in the on-site db.
                                                        if (!p.ManualNotes.Contains(nd.Text))
                                                            p.ManualNotes.Add(nd.Text); // add the client note to the list for later sync-up with Hm2
                                                    }
                                                    else if (db.IsHem || !hasConsolidatedNotes || !isConsolidatePt3Notes)
                                                    {
                                                        Logger.WriteLog("Adding note to database: " + nd, false);
                                                        nd.Prefix = "M"; p.DbNotes.Add(nd);
                                                        p.LastNotesModified = DateTime.Now.AddSeconds(1);
                                                        nd.LastModified = DateTime.Now.AddSeconds(1);
                                                    }
                                                }
                                            }
                                        }
                                    if (!db.IsHem) hasConsolidatedNotes = true; // with PT3 consolidation, the next PT3 databases get no client notes
                                    #endregion
                                    Logger.WriteLog("DB notes for player: " + player.Name + " being added to file\r\n-----------------");
                                    #region CADDY-TO-CLIENT
                                    if (isCaddyToClient)
                                    {
                                        // if there are any notes from DB that aren't in player.FileNotes then they need to be added
                                        foreach (NoteDetails dbnote in player.DbNotes.Where(n => n.IsFitToBeShown()))
                                        {
                                            if (dbnote.Text.Trim() != "") // if it has no text in it, don't post it
                                                if (dbnote.Prefix != "M")
                                                { // no manual notes
                                                    Logger.WriteLog(dbnote.ToString(), false);
                                                    if (!player.FileNotes.Contains(dbnote))
                                                        player.FileNotes.Add(dbnote);
                                                }
                                        }
                                    }
                                    #endregion
                                    #region MANUAL-TO-CLIENT
                                    if (isManualToClient) // the manual notes file too
                                    {
                                        if (isManualToClient && db.GetType() != typeof(Hm2Postgre)) // disable any hm2 manual note parsing
                                            foreach (NoteDetails dbnote in player.DbNotes)
                                            {
                                                if (dbnote.Text.Trim() != "") // if it has no text in it, don't post it
                                                    if (dbnote.Prefix == "M")
                                                    { // manual notes
                                                        Logger.WriteLog(dbnote.ToString(), false);
                                                        if (!player.FileNotes.Contains(dbnote))
                                                            player.FileNotes.Add(dbnote);
                                                    }
                                            }
                                        // do hm2 notes
                                        if (isManualToClient && db.GetType() == typeof(Hm2Postgre))
                                        {
                                            foreach (string entry in p.ManualNotes)
                                            {
                                                NoteDetails dbnote = NoteDetails.GetDetailsFromText(entry);
                                                if (!player.FileNotes.Contains(dbnote))
                                                    player.FileNotes.Add(dbnote);
                                            }
                                            // put the hm2 manual notes in the db
                                            ((Hm2Postgre)db).SetPlayerManualNotes(p.Id, p.ManualNotes);
                                        }

                                    }
                                    #endregion
                                }
                            }
                            // finished with the note file stuff, we got here!
                            playerProcessed(this, new PlayerProcessedEventArgs(player.Name));
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteError("Error synchronizing notes for player: " + player.Name + ": " + ex.Message);
                        }
                    }
                }

                if (IsCancelled) return;

                // the last thing we need to do is process all the pending inserts, since the array is static and just sent out here
                foreach (AbstractPostgre database in databases)
                    database.ProcessPendingInserts(false);
            }
            catch (Exception ex)
            {
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(ex, true);
                Logger.WriteLog("Error: " + ex.Message + " Line: " + st.GetFrame(0).GetFileLineNumber(), false);
                processError(this, new ErrorEventArgs(ex, "Error: " + ex.Message + "\r\n" + ex.StackTrace + " Line: " + st.GetFrame(0).GetFileLineNumber()));
            }
            finally
            {
                // don't persist the file if we cancelled out
                if (!IsCancelled)
                {
                    // persist note file always
                    PersistNoteFile(players);

                    // trigger per-site update event
                    processingFinished(this, new EventArgs());
                }
            }
        }

        #region CORE FUNCTIONALITY
        protected abstract List<Player> AddNoteFilePlayers(List<Player> dbPlayers);
        protected abstract void PersistNoteFile(List<Player> players);
        #endregion
    }
}
