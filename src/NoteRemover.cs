/*
 * Removes every stored note produced by one read definition, running as a cancellable
 * BackgroundWorker. For each database it loads the players that have notes, marks each matching
 * note for deletion, subtracts its instances and opportunities from the definition's totals, and
 * then calls ProcessPendingInserts. Progress is reported per note, and when the run completes the
 * definition moves from NewUnchecked to New or from Unchecked to Original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Data.SqlClient;
using RennoRio.Business;
using RennoRio.Business.Database;
using System.Globalization;
using System.Threading;

namespace NoteCaddy.Business
{
    public class NoteRemover : BackgroundWorker
    {
        List<AbstractPostgre> databases;
        public ReadDescription Definition { get; set; }
        int totalProgress = 0;
        bool isHighlight = false;
        bool isShowPercentage = false;
        bool isSeperateGroupsWithSpace = false;
        CaddyModel model;
        public NoteRemover(CaddyModel model,  List<AbstractPostgre> databases, ReadDescription definition, 
            bool isHighlight, bool isShowPercentage, bool isSeparateGroupsWithSpace)
        {
            this.databases = databases;
            this.Definition = definition;
            this.isHighlight = isHighlight;
            this.isShowPercentage = isShowPercentage;
            this.isSeperateGroupsWithSpace = isSeparateGroupsWithSpace;
            this.model = model;

            this.WorkerReportsProgress = true;
            this.WorkerSupportsCancellation = true;
            this.DoWork += new DoWorkEventHandler(NoteRemover_DoWork);
        }

        void NoteRemover_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Sets the worker thread to en-US culture, so formatting here does not follow the
                // user's locale.
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                // A fresh player library is installed for this run and is cleared once all
                // databases are done.
                GlobalController.PlayerLibrary = new PlayerLibrary();
                int currentDatabase = 1;
                foreach (AbstractPostgre databaseManager in this.databases)
                {
                    // Reports the starting share for each database; for example, with 4 databases
                    // the third starts at 50.
                    ReportProgress(((currentDatabase - 1) * 100 / databases.Count), "Finding notes");

                    List<Player> players = databaseManager.GetPlayersWithNotes();
                    int playerCount = 1;
                    foreach (Player p in players)
                    {
                        // Cancellation is checked once per player; returning here skips the state
                        // update and the final 100 report.
                        if (this.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }


                        // Notes are matched by comparing their ReadID with the definition's Guid
                        // as text.
                        foreach (NoteDetails noteDetails in p.DbNotes.Where(n => n.ReadID == Definition.ID.ToString()))
                        {
                            Logger.WriteLog("loaded player notes: " + p.Name, false);
                            noteDetails.IsMarkedForDeath = true;
                            p.LastNotesModified = DateTime.Now;
                            Definition.TotalInstances -= noteDetails.Instances;
                            Definition.TotalOpportunities -= noteDetails.Opportunities;
                            // Scales progress to the first 90 percent of this database's share.
                            // For example, with 2 databases and player 5 of 10 in the second, the
                            // steps give 50, 25, 22, and adding 50 gives 72.
                            int percent = ((playerCount * 100) / players.Count);
                            percent = percent / this.databases.Count;
                            percent = (percent * 9) / 10;
                            percent += (currentDatabase - 1) * 100 / this.databases.Count;
                            ReportProgress(percent, "Removed " + noteDetails.ToString() + "");

                        }
                        playerCount++;
                    }
                    // Called once per database, after all of its players' matching notes have been
                    // marked.
                    databaseManager.ProcessPendingInserts(false);
                    currentDatabase++;
                }
                GlobalController.PlayerLibrary.Clear();
                if (Definition.State == ReadDescriptionStates.NewUnchecked)
                    Definition.State = ReadDescriptionStates.New;
                else if (Definition.State == ReadDescriptionStates.Unchecked)
                    Definition.State = ReadDescriptionStates.Original;


            }
            catch (Exception ex)
            {
                Logger.WriteError("error removing notes: " + ex.Message);
                // Rethrown so that BackgroundWorker reports the failure as the Error of
                // RunWorkerCompleted.
                throw;
            }
            ReportProgress(100, "Finished");
        }
    }

}
