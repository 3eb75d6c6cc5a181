using System;
using System.Collections.Generic;
using RennoRio.Business.Database;

namespace RennoRio.Business
{
    /// <summary>
    /// Player stats read from the databases, kept for the players the note cache asks for.
    /// </summary>
    public static class CacheManager
    {
        public static List<string> PlayersForRefresh { get; set; }

        static CacheManager()
        {
            PlayersForRefresh = new List<string>();
        }

        public static void AddPlayerStats(string playerName, List<PlayerStats> stats)
        {
            throw new NotImplementedException("issue 8: note cache");
        }

        public static List<PlayerStats> GetPlayerStats(Player player, List<AbstractPostgre> databases, Sites site, bool isCash, bool isTournament, bool isAllTables, bool isRefresh)
        {
            throw new NotImplementedException("issue 9: player stats");
        }
    }
}
