using System;
using System.Collections.Generic;
using RennoRio.Business.Database;

namespace RennoRio.Business
{
    /// <summary>
    /// Player stats read from the databases, kept for the players the note cache asks for.
    /// A player whose cached stats are handed out with isRefresh goes into PlayersForRefresh, and
    /// the note cache reads his stats anew on its next request for him (AddPlayerStats).
    /// </summary>
    public static class CacheManager
    {
        private static readonly object lockObj = new object();
        private static Dictionary<string, List<PlayerStats>> cachedStats = new Dictionary<string, List<PlayerStats>>();

        public static List<string> PlayersForRefresh { get; set; }

        static CacheManager()
        {
            PlayersForRefresh = new List<string>();
        }

        /// <summary>
        /// Keeps the player's stats; the cache is emptied when it would grow past
        /// GlobalController.MaximumCachedPlayers.
        /// </summary>
        public static void AddPlayerStats(string playerName, List<PlayerStats> stats)
        {
            lock (lockObj)
            {
                if (!cachedStats.ContainsKey(playerName) && cachedStats.Count >= GlobalController.MaximumCachedPlayers)
                {
                    cachedStats = new Dictionary<string, List<PlayerStats>>();
                }
                cachedStats[playerName] = stats;
                PlayersForRefresh.Remove(playerName);
            }
        }

        /// <summary>
        /// The player's stats per game type and size on the site, over all dates. From a table
        /// (not isAllTables) the cached stats are returned when there are any; otherwise they
        /// are read from the databases (cash and/or tournament hands) and cached.
        /// </summary>
        public static List<PlayerStats> GetPlayerStats(Player player, List<AbstractPostgre> databases, Sites site, bool isCash, bool isTournament, bool isAllTables, bool isRefresh)
        {
            lock (lockObj)
            {
                List<PlayerStats> stats;
                if (!isAllTables && cachedStats.TryGetValue(player.Name, out stats))
                {
                    if (isRefresh && !PlayersForRefresh.Contains(player.Name))
                    {
                        PlayersForRefresh.Add(player.Name);
                    }
                    return stats;
                }
            }

            List<PlayerStats> result = ReadStats(player.Name, databases, site, isCash, isTournament);
            AddPlayerStats(player.Name, result);
            return result;
        }

        /// <summary>
        /// Reads the player's stats from every database and joins them per game type and size.
        /// </summary>
        internal static List<PlayerStats> ReadStats(string playerName, List<AbstractPostgre> databases, Sites site, bool isCash, bool isTournament)
        {
            if (databases.Count == 0)
            {
                return new List<PlayerStats>();
            }

            List<System.Data.DataTable> tables = new List<System.Data.DataTable>();
            foreach (AbstractPostgre db in databases)
            {
                if (isCash)
                {
                    tables.Add(db.GetPlayerCashStats(playerName, DateTime.MinValue, DateTime.MaxValue, site));
                }
                if (isTournament)
                {
                    tables.Add(db.GetPlayerTournamentStats(playerName, DateTime.MinValue, DateTime.MaxValue, site));
                }
            }
            return databases[0].GetAggregateStats(tables);
        }
    }
}
