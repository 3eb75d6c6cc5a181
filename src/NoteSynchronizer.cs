/*
 * Runs a player-notes synchronization on a BackgroundWorker thread and turns its events into
 * progress reports and a final result. The constructor stores the site, databases, notes file and
 * option flags and hooks DoWork. DoWork waits for authentication, builds the ordered grouping
 * list, creates the synchronizer for the chosen site, subscribes to its events and starts it. The
 * handlers update shared fields (totalPlayers, index, isFinished, exception) that DoWork polls and
 * that feed progress percentages. DoWork ends with a Result of true or an exception. Cancel only
 * flags the synchronizer, so it does nothing until DoWork has created one.
 */
namespace NoteCaddy.Business {
    using RennoRio.Business;
    using RennoRio.Business.Database;
    using NoteCaddy.Business.Synchronization;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Threading;

    public class NoteSynchronizer : BackgroundWorker {
        private Sites site;

        private List<AbstractPostgre> databases;

        private string notesFile;

        private bool ptCompression;

        private bool isShowPercentage;

        private bool useGroupings;

        private bool isLogging;

        /// <summary>
        /// Set from the playersFound event and used as the divisor for the percentage; while it is
        /// zero, progress is reported as 0.
        /// </summary>
        private int totalPlayers;

        /// <summary>
        /// Counts playerProcessed events and is the numerator of the percentage.
        /// </summary>
        private int index;

        /// <summary>
        /// Set by either the finished or the error handler; DoWork polls it to know when to stop
        /// waiting.
        /// </summary>
        private bool isFinished;

        /// <summary>
        /// Holds the error reported through processError, which DoWork hands back as its Result.
        /// </summary>
        private Exception exception;

        private bool isSeparateGroupsWithSpace;

        private bool isCaddyToClient;

        private bool isClientToManual;

        private bool isManualToClient;

        private Synchronization.NoteSynchronizer synchronizer;

        public NoteSynchronizer(Sites site, List<AbstractPostgre> databases, string notesFile, bool ptCompression, bool isShowPercentage, bool useGroupings, bool isLogging, bool isSeparateGroupsWithSpace, bool isCaddyToClient, bool isClientToManual, bool isManualToClient) {
            // This sets the culture of the thread that builds the object, not the worker thread,
            // which is why DoWork sets it again.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            this.site = site;
            this.databases = databases;
            this.notesFile = notesFile;
            this.ptCompression = ptCompression;
            this.isShowPercentage = isShowPercentage;
            this.useGroupings = useGroupings;
            this.isLogging = isLogging;
            this.isSeparateGroupsWithSpace = isSeparateGroupsWithSpace;
            this.isCaddyToClient = isCaddyToClient;
            this.isClientToManual = isClientToManual;
            this.isManualToClient = isManualToClient;
            // ReportProgress throws unless WorkerReportsProgress is true, and every handler below
            // reports progress.
            this.WorkerReportsProgress = true;
            this.WorkerSupportsCancellation = true;
            this.DoWork += new DoWorkEventHandler(this.NoteSynchronizer_DoWork);
            return;
        }

        private void NoteSynchronizer_DoWork(object sender, DoWorkEventArgs e) {
            List<string> groupings;
            try {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                // Polls every 100 ms until authentication completes, and also stops if the
                // application is closing so the worker cannot wait forever.
                while (!GameCoordinator.IsAuthenticationComplete && !GlobalController.IsApplicationClosing) {
                    Thread.Sleep(100);
                }
                // With neither game authorized, the method returns true without syncing, the same
                // Result a successful run gives.
                if (!GlobalController.IsHoldemAuthorized && !GlobalController.IsOmahaAuthorized) {
                    e.Result = true;
                    return;
                }
                groupings = new List<string>();
                // Keeps only the prefix keys, ordered by their integer value ascending; for
                // example {"B":2,"A":1} yields ["A","B"].
                foreach (KeyValuePair<string, int> prefix in GlobalController.OrderedPrefixes.OrderBy(o => o.Value)) {
                    groupings.Add(prefix.Key);
                }
                switch (this.site) {
                    case Sites.PokerStars: {
                        this.synchronizer = new StarsSynchronizer(this.databases,
                                        this.notesFile,
                                        this.ptCompression,
                                        groupings,
                                        this.isShowPercentage,
                                        this.useGroupings,
                                        this.isLogging,
                                        this.isSeparateGroupsWithSpace,
                                        this.isCaddyToClient, 
                                        this.isClientToManual, 
                                        this.isManualToClient);
                        break;
                    }
                    case Sites.FullTilt: {
                        this.synchronizer = new TiltSynchronizer(this.databases,
                                        this.notesFile,
                                        this.ptCompression,
                                        groupings,
                                        this.isShowPercentage,
                                        this.useGroupings,
                                        this.isLogging,
                                        this.isSeparateGroupsWithSpace,
                                        this.isCaddyToClient, 
                                        this.isClientToManual, 
                                        this.isManualToClient);
                        break;
                    }
                    case Sites.Party: {
                        this.synchronizer = new PartySynchronizer(this.databases,
                                        this.notesFile,
                                        this.ptCompression,
                                        groupings,
                                        this.isShowPercentage,
                                        this.useGroupings,
                                        this.isLogging,
                                        this.isSeparateGroupsWithSpace,
                                        this.isCaddyToClient, 
                                        this.isClientToManual, 
                                        this.isManualToClient);
                        break;
                    }
                    case Sites.OnGame: {
                        this.synchronizer = new OnGameSynchronizer(this.databases,
                                        this.notesFile,
                                        this.ptCompression,
                                        groupings,
                                        this.isShowPercentage,
                                        this.useGroupings,
                                        this.isLogging,
                                        this.isSeparateGroupsWithSpace,
                                        this.isCaddyToClient, 
                                        this.isClientToManual, 
                                        this.isManualToClient);
                        break;
                    }
                }
                // Handlers are attached before SynchronizeNotes starts, so no early playersFound
                // or playerProcessed event is lost.
                this.synchronizer.playersFound += new EventHandler<PlayersFoundEventArgs>(this.synchronizer_playersFound);
                this.synchronizer.playerProcessed += new EventHandler<PlayerProcessedEventArgs>(this.synchronizer_playerProcessed);
                this.synchronizer.processingFinished += new EventHandler<EventArgs>(this.synchronizer_processingFinished);
                this.synchronizer.processError += new EventHandler<ErrorEventArgs>(this.synchronizer_processError);
                this.synchronizer.SynchronizeNotes();
                // Blocks the worker until the finished or error handler sets isFinished, however
                // SynchronizeNotes raises its events.
                while (!this.isFinished) {
                    Thread.Sleep(100);
                }
                // Result is either the boolean true or an Exception, so the completion handler
                // must check its type.
                if (this.exception == null) {
                    e.Result = true;
                }
                else {
                    e.Result = this.exception;
                }
            }
            catch (Exception ex) {
                // Exceptions thrown here are stored in Result instead of escaping, so completion
                // code finds them in Result rather than in the worker's Error.
                e.Result = ex;
            }
            return;
        }

        /// <summary>
        /// Ends the wait in DoWork and stores the error, but reports no progress, so the last
        /// percentage stays as it was.
        /// </summary>
        private void synchronizer_processError(object sender, ErrorEventArgs e) {
            this.exception = e.Exception;
            this.isFinished = true;
            return;
        }

        /// <summary>
        /// Uses the synchronizer's own IsCancelled flag rather than CancelAsync, and has no effect
        /// before DoWork has created the synchronizer.
        /// </summary>
        public void Cancel() {
            if (this.synchronizer != null) {
                this.synchronizer.IsCancelled = true;
            }
            return;
        }

        private void synchronizer_processingFinished(object sender, EventArgs e) {
            // isFinished is set first so that DoWork can leave its wait even if the progress
            // report that follows throws.
            this.isFinished = true;
            this.ReportProgress(100, "finished synchronizing");
            return;
        }

        private void synchronizer_playerProcessed(object sender, PlayerProcessedEventArgs e) {
            this.index++;
            var progress = 0;
            if (this.totalPlayers > 0) {
                // The multiplication comes before the division so that small fractions do not
                // truncate to zero; with totalPlayers 3 and index 1, progress is 100/3 = 33.
                progress = ((this.index*100)/this.totalPlayers);
            }
            this.ReportProgress(progress, ("Processed player: " + e.PlayerName));
            return;
        }

        private void synchronizer_playersFound(object sender, PlayersFoundEventArgs e) {
            // If this event never fires, totalPlayers stays zero and every processed player is
            // reported at 0 percent.
            this.totalPlayers = e.PlayersFound;
            return;
        }
    }
}
