/*
 * Color codes the players of one site across a list of databases, using a pool of worker threads
 * that share one queue. Each worker calls GetNextPlayer under lockObj, which reads player names
 * from the current database a thousand at a time, skips names already seen in this run and hands
 * out one name. The worker then gathers that player's stats from that database onward, tests the
 * color definitions in list order, and raises playerProcessed with the first match or with no
 * color. CurrentDatabase and CurrentPlayer act as the read position, and the run ends with
 * processComplete once the queue is empty and no worker holds a player.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Data;

using RennoRio.Business;
using RennoRio.Business.Database;

namespace NoteCaddy.Business.ColorCoding
{
    /// <summary>
    /// A class that checks stat criteria against player stats and applies color labels to players
    /// </summary>
    public class ColorCoder
    {
        private List<Thread> workers;
        private List<ColorDefinition> sortedDefinitions;
        private DateTime minDate, maxDate;
        /// <summary>
        /// Every name queued during this run, from any database; a name met again on a later page
        /// or in a later database is skipped, so each player is coded at most once per run.
        /// </summary>
        private List<String> processedPlayers;
        private Queue<String> pendingPlayers;
        /// <summary>
        /// Ids of workers that currently hold a player; the run cannot complete while this is
        /// non-empty, so a worker keeps the run alive until it asks for its next player.
        /// </summary>
        private List<int> busyWorkers;
        private List<AbstractPostgre> databases;
        private Sites site;
        private Boolean isCashPlayers, isTournamentPlayers;
        /// <summary>
        /// Bounds on a stats entry's VpipSample used by the filters; zero turns a bound off.
        /// </summary>
        private int minimumHands, maximumHands;
        private List<String> vipList, blackList;
        private Boolean isUseFilters, isLogging;
        /// <summary>
        /// Cleared by StopProcessing or on completion; workers test it at the top of each loop, so
        /// a worker finishes the player it holds before it exits.
        /// </summary>
        private Boolean isRunning;
        /// <summary>
        /// Guards the queue, processedPlayers, busyWorkers and the position counters; GetNextPlayer
        /// takes it again inside ThreadLoop's lock, which works because Monitor locks are
        /// reentrant.
        /// </summary>
        private object lockObj = new object();
        /// <summary>
        /// Raised on worker threads, so handlers run off the caller's thread and several may run at
        /// once.
        /// </summary>
        public event EventHandler<ColorCodeArgs> playerProcessed;
        /// <summary>
        /// Raised from inside GetNextPlayer while lockObj is held, once per run, because isRunning
        /// is cleared in the same step.
        /// </summary>
        public event EventHandler<EventArgs> processComplete;

        /// <summary>
        /// Index of the database being read; during a run it only moves forward.
        /// </summary>
        public int CurrentDatabase { get; private set; }
        public string CurrentDatabaseName { get { return databases[CurrentDatabase].Name; } }
        /// <summary>
        /// How many started workers may take players; workers with a higher id idle, so this can be
        /// lowered while running, but raising it beyond the threads StartProcessing created adds no
        /// workers.
        /// </summary>
        public int ThreadCount { get; set; }
        /// <summary>
        /// Total players of the site in the current database; zeroed whenever a page is read and
        /// then fetched again by GetNextPlayer.
        /// </summary>
        public int CurrentDatabasePlayers { get; private set; }
        /// <summary>
        /// Row offset into the current database's player list: it rises by one for each name handed
        /// out and each duplicate skipped, so once a page is used up it points at the next page.
        /// </summary>
        public int CurrentPlayer { get; private set; }

        /// <summary>
        /// startDatabase picks where reading begins by matching a database name; an empty or
        /// unmatched name leaves it at the first database, and firstPlayer is the starting offset
        /// in that database.
        /// </summary>
        public ColorCoder(  List<ColorDefinition> sortedDefinitions, DateTime minDate, DateTime maxDate, 
                            List<AbstractPostgre> databases, Sites site, Boolean isCashPlayers, 
                            Boolean isTournamentPlayers, String startDatabase, int firstPlayer,
                            List<String> vipList, List<String> blackList, int minimumHands, 
                            int maximumHands, int threadCount, Boolean isUseFilters, 
                            Boolean isLogging)
        {
            this.sortedDefinitions = sortedDefinitions;
            this.minDate = minDate;
            this.maxDate = maxDate;
            this.databases = databases;
            this.site = site;
            this.isCashPlayers = isCashPlayers;
            this.isTournamentPlayers = isTournamentPlayers;
            this.CurrentPlayer = firstPlayer;
            this.minimumHands = minimumHands;
            this.maximumHands = maximumHands;
            this.vipList = vipList;
            this.blackList = blackList;
            this.ThreadCount = threadCount;
            this.isUseFilters = isUseFilters;
            this.isLogging = isLogging;

            this.processedPlayers = new List<string>();
            this.pendingPlayers = new Queue<string>();
            this.busyWorkers = new List<int>();
            this.CurrentDatabase = 0;

            if (startDatabase != "")
            {
                for (var i = 0; i < databases.Count; i++)
                {
                    if (databases[i].Name == startDatabase)
                    {
                        this.CurrentDatabase = i;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Starts the color coding process.  Separate threads are created and legal/illegal player names are colored in the ListView
        /// </summary>
        public void StartProcessing()
        {
            Logger.WriteLog("Starting process loop");
            this.isRunning = true;
            this.workers = new List<Thread>();
            // With logging on, one worker runs; otherwise one runs per processor, and ThreadCount
            // then limits how many of them take players.
            var numOfThreads = 1;

            if (!this.isLogging)
            {
                numOfThreads = Environment.ProcessorCount;
            }

            // Ids start at 1 so that ThreadLoop can compare them directly with ThreadCount.
            for (int i = 1; i <= numOfThreads; i++)
            {
                var newWorker = new Thread(ThreadLoop);
                this.workers.Add(newWorker);
                newWorker.Start(i);
            }
        }

        /// <summary>
        /// processComplete is not raised after a stop, because GetNextPlayer only raises it while
        /// isRunning is still true.
        /// </summary>
        public void StopProcessing()
        {
            isRunning = false;
        }

        /// <summary>
        /// Returns the next name to code, refilling the queue from the databases when it is empty,
        /// or null when none is available; the caller's id leaves busyWorkers first, because asking
        /// means its previous player is done.
        /// </summary>
        private String GetNextPlayer(int worker)
        {
            lock (this.lockObj)
            {
                this.busyWorkers.Remove(worker);
                Logger.WriteLog("Getting next player.  Pending players: " + this.pendingPlayers.Count + " is running " + this.isRunning);
                if (this.pendingPlayers.Count == 0)
                {
                    Logger.WriteLog("Looking for players in databases.  Total of " + this.databases.Count + " selected");
                    // The scan resumes at CurrentDatabase; any database past it is read from
                    // offset zero.
                    for (int i = this.CurrentDatabase; i < this.databases.Count; i++)
                    {
                        Logger.WriteLog("Looking for players in database " + i + " of " + this.databases.Count);
                        if (i > this.CurrentDatabase)
                        {
                            this.CurrentPlayer = 0;
                        }
                        // Reads up to 1000 names starting at CurrentPlayer; an empty result means
                        // this database is used up and the loop moves to the next one.
                        var retVal = this.databases[i].GetSitePlayerRange(this.site, this.CurrentPlayer, 1000);
                        if (retVal.Rows.Count > 0)
                        {
                            foreach (DataRow row in retVal.Rows)
                            {
                                var playerName = row["playername"].ToString();
                                if (!this.processedPlayers.Contains(playerName))
                                {
                                    this.processedPlayers.Add(playerName);
                                    this.pendingPlayers.Enqueue(playerName);
                                }
                                else
                                {
                                    // A name already coded is not queued but still counts toward
                                    // the offset. For example, a page of 1000 names with 3 already
                                    // seen moves CurrentPlayer by 3 here and by 997 as the rest
                                    // are handed out, so the next read starts 1000 further on.
                                    this.CurrentPlayer++;
                                }
                            }
                            // Zeroing the count makes the block below fetch the total for the
                            // database now being read; when no database returned rows, the old
                            // count stays.
                            this.CurrentDatabasePlayers = 0;
                            this.CurrentDatabase = i;
                            if (this.pendingPlayers.Count > 0)
                            {
                                break;
                            }
                            i--; // every name on this page was coded from an earlier database: read its next page
                        }                        
                    }

                    if (this.CurrentDatabasePlayers == 0)
                    {
                        this.CurrentDatabasePlayers = this.databases[this.CurrentDatabase].GetSitePlayerCount(this.site);
                    }
                }
                                
                // Completion also waits for busyWorkers to empty, so it follows the end of every
                // handed-out player.
                if (this.pendingPlayers.Count == 0 && this.isRunning && this.busyWorkers.Count == 0)
                {
                    this.isRunning = false;
                    Logger.WriteLog("completing color coding process");
                    processComplete(this, new EventArgs());
                    return null;
                }
                else if (this.pendingPlayers.Count > 0)
                {
                    this.CurrentPlayer++;
                    this.busyWorkers.Add(worker);
                    return this.pendingPlayers.Dequeue();     
                }

                // Null while still running means other workers hold players; the caller sleeps and
                // asks again.
                return null;
            }
        }

        /// <summary>
        /// defines the thread loop struct
        /// </summary>
        /// <param name="workerId">the worker id</param>
        private void ThreadLoop(object workerId)
        {
            var id = (int)workerId;

            while (this.isRunning && !GlobalController.IsApplicationClosing)
            {
                // Workers above ThreadCount park here and leave busyWorkers, so they cannot hold
                // up completion.
                if (id > this.ThreadCount)
                {
                    lock (this.lockObj)
                    {
                        this.busyWorkers.Remove(id);
                    }
                    Thread.Sleep(100);
                    continue;
                }

                try
                {
                    String playerName;
                    int playerDatabase, playerID;
                    // The database index and offset are read inside the same lock as the name, so
                    // they belong to this player and not to one another worker takes later;
                    // playerID is the offset after this player was counted.
                    lock (this.lockObj)
                    {
                        playerName = GetNextPlayer(id);
                        playerDatabase = this.CurrentDatabase;
                        playerID = this.CurrentPlayer;
                    }

                    if (playerName == null)
                    {
                        if (this.isRunning)
                        {
                            // other workers still hold players: wait for them, then ask again
                            Thread.Sleep(100);
                            continue;
                        }
                        // Null after the run has stopped: the loop ends and the thread finishes.
                        break;
                    }

                    var playerStats = new List<DataTable>();

                    // Extra diagnostics are written only for the name held in
                    // GlobalController.TargetLogPlayer.
                    if (playerName == GlobalController.TargetLogPlayer)
                    {
                        Logger.WriteLog("databases: " + databases.Count, true);
                        Logger.WriteLog("cash: " + isCashPlayers.ToString(), true);
                        Logger.WriteLog("tournament: " + isTournamentPlayers.ToString(), true);
                        Logger.WriteLog("filters: " + isUseFilters, true);
                        Logger.WriteLog("omaha authorized: " + GlobalController.IsOmahaAuthorized, true);
                        Logger.WriteLog("holdem authorized: " + GlobalController.IsHoldemAuthorized, true);
                        Logger.WriteLog("sorted definitions: " + sortedDefinitions.Count, true);
                    }

                    Logger.WriteLog("getting player stats for " + playerName);
                    // Stats come from the database the name was read from and every later one;
                    // earlier databases are not queried.
                    for (int y = playerDatabase; y < this.databases.Count; y++)
                    {
                        if (isCashPlayers)
                        {
                            playerStats.Add(databases[y].GetPlayerCashStats(playerName, minDate, maxDate, site));
                        }
                        if (isTournamentPlayers)
                        {
                            playerStats.Add(databases[y].GetPlayerTournamentStats(playerName, minDate, maxDate, site));
                        }
                    }
                    // The result is a list of stats entries, each with its own game type and size,
                    // and each entry is tested separately below.
                    var aggregateStats = databases[playerDatabase].GetAggregateStats(playerStats);

                    if (playerName == GlobalController.TargetLogPlayer)
                    {
                        if (aggregateStats.Count == 0)
                        {
                            Logger.WriteLog("no stats found!", true);
                        }
                        else
                        {
                            foreach (var stats in aggregateStats)
                            {
                                Logger.WriteLog("Player: " + playerName + "\r\n" + "VPIP: " + stats.Vpip + "\r\n" + "Playable sample: " + stats.VpipSample + "\r\n" + "PFR: " + stats.BetRaisePre + "\r\n" + "BB/100: " + stats.WinRate + "\r\n" + "Game size: " + stats.GameSize + "\r\n" + "Game Type: " + stats.GameType, true);
                            }
                        }
                    }

                    var requiredCriteria = "";
                    var isColorCoded = false;
                    // Definitions are tried in list order, and the first one matched by any stats
                    // entry wins, so the order of sortedDefinitions sets precedence.
                    foreach (var definition in this.sortedDefinitions)
                    {
                        requiredCriteria = "";
                        foreach (var stats in aggregateStats)
                        {
                            Logger.WriteLog("Player: " + playerName + "\r\n" + "VPIP: " + stats.Vpip + "\r\n" + "Playable sample: " + stats.VpipSample + "\r\n" + "PFR: " + stats.BetRaisePre + "\r\n" + "BB/100: " + stats.WinRate + "\r\n" + "Game size: " + stats.GameSize + "\r\n" + "Game Type: " + stats.GameType, playerName == GlobalController.TargetLogPlayer);

                            // Entries for a game type without authorization are skipped for every
                            // definition.
                            if (stats.GameType == GameTypes.Omaha && !GlobalController.IsOmahaAuthorized)
                            {
                                continue;
                            }
                            if (stats.GameType == GameTypes.Holdem && !GlobalController.IsHoldemAuthorized)
                            {
                                continue;
                            }
                            try
                            {
                                // Filters are checked per entry and per definition, and a failing
                                // filter skips only that entry. For example, with minimumHands 50
                                // and maximumHands 0, an entry with a sample of 40 is skipped and
                                // one with 200 is tested; a player filtered out of every entry is
                                // reported with no color.
                                if (this.isUseFilters)
                                {
                                    if (this.minimumHands > 0)
                                    {
                                        if (stats.VpipSample < this.minimumHands)
                                        {
                                            continue;
                                        }
                                    }
                                    if (this.maximumHands > 0)
                                    {
                                        if (stats.VpipSample > this.maximumHands)
                                        {
                                            continue;
                                        }
                                    }
                                    if (this.vipList.Count > 0)
                                    {
                                        if (!this.vipList.ToArray().ContainsInsensitive(playerName.ToLower()))
                                        {
                                            Logger.WriteLog(playerName + " is not on the VIP list");
                                            continue;
                                        }
                                    }
                                    if (this.blackList.Count > 0)
                                    {
                                        if (this.blackList.ToArray().ContainsInsensitive(playerName.ToLower()))
                                        {
                                            Logger.WriteLog(playerName + " is blacklisted");
                                            continue;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // An error inside the filters is logged, and the entry is still
                                // tested against the definition.
                                Logger.WriteLog("error in color coding: " + ex.Message);
                            }

                            Logger.WriteLog("Testing against color definition: " + definition.Description, playerName == GlobalController.TargetLogPlayer);
                            // When the match fails, requiredCriteria returns the reason, which is
                            // then logged.
                            if (definition.IsStatsMeetCriteria(playerName, site, stats, databases, isLogging, out requiredCriteria, true))
                            {
                                Logger.WriteLog("Definition: " + definition.Description + " matched for player " + playerName);
                                // The event carries the database the name was read from and the
                                // offset captured with it.
                                playerProcessed(this, new ColorCodeArgs() { PlayerName = playerName, ColorCode = definition, DatabaseName = this.databases[playerDatabase].Name, PlayerID = playerID });
                                isColorCoded = true;
                                break;
                            }
                            Logger.WriteLog("Definition: " + definition.Description + " did not match for player " + playerName + " reason: " + requiredCriteria);
                        }

                        if (isColorCoded)
                        {
                            break;
                        }
                    }

                    // A player with no matching definition is still reported with a null
                    // ColorCode, so each player that reaches this point produces exactly one
                    // event.
                    if (!isColorCoded)
                    {
                        playerProcessed(this, new ColorCodeArgs() { PlayerName = playerName, ColorCode = null, DatabaseName = this.databases[playerDatabase].Name, PlayerID = playerID });
                    }
                }
                catch (Exception ex)
                {
                    // The failure is logged and the worker moves on; the name stays in
                    // processedPlayers, so it is not queued again in this run and no event is
                    // raised for it.
                    Logger.WriteLog("error in color code loop: " + ex.Message);
                    Logger.WriteError("error in color code loop: " + ex.Message);
                }
            }
        }
    }
}
