/*
 * On a background thread, walks each database's players with notes, stamps each player's
 * notes-modified time, flushes that database's pending inserts, and reports progress combined
 * across all databases. Cancellation is checked per player. It breaks only the inner loop, so each
 * remaining database still loads its player list but processes no players.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using RennoRio.Business.Database;
using RennoRio.Business;

namespace NoteCaddy.Business
{
    public class GroupApplier : BackgroundWorker
    {
        private List<AbstractPostgre> databases;
        private Dictionary<string, int> groupOrder;
		private bool isHighlight;
		private bool isShowPercentages;
		private bool isSeparateGroupsWithSpace;

        public GroupApplier(
            List<AbstractPostgre> databases, 
            bool isHighlight, 
            bool isShowPercentages, 
            bool isLogging,
            bool isSeparateGroupsWithSpace)
        {
			
            this.WorkerReportsProgress = true;
            this.WorkerSupportsCancellation = true;
			this.isHighlight = isHighlight;
			this.isShowPercentages = isShowPercentages;
			this.isSeparateGroupsWithSpace = isSeparateGroupsWithSpace;
            this.databases = databases;
            this.groupOrder = new Dictionary<string, int>();
			// Prefixes are renumbered consecutively from 1 in ascending order of their values, so
			// values 5, 10 and 40 become 1, 2 and 3.
			foreach (KeyValuePair<string,int> pair in GlobalController.OrderedPrefixes.OrderBy(o => o.Value))
			{
				Logger.WriteLog("adding " + pair.Key, false);
				this.groupOrder.Add(pair.Key, this.groupOrder.Count + 1);
			}
            this.DoWork += new DoWorkEventHandler(GroupApplier_DoWork);
        }

        void GroupApplier_DoWork(object sender, DoWorkEventArgs e)
        {
            int idx = 1;
            foreach (AbstractPostgre db in this.databases)
            {
                int playerIdx = 0;
                List<Player> players = db.GetPlayersWithNotes();
                foreach (Player p in players)
                {
                    if (this.CancellationPending)
                        break;

                    p.LastNotesModified = DateTime.Now;
                    // Called once per player, not once per database.
                    db.ProcessPendingInserts(false);
                    playerIdx++;
                    // Overall percent: with 2 databases, player 5 of 10 in the second database
                    // gives 50, plus 100 makes 150, divided by 2 gives 75.
                    int percent = (playerIdx * 100) / players.Count;
                    percent += (idx - 1) * 100;
                    percent /= this.databases.Count;
                    if (this.CancellationPending)
                        break;
                    this.ReportProgress(percent, "Processing database: " + db.Name + " player: " + p.Name);
                }
                idx++;
            }
        }
    }
}
