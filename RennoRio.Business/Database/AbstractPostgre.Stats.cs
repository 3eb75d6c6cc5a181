using System;
using System.Collections.Generic;
using System.Data;

namespace RennoRio.Business.Database
{
    public abstract partial class AbstractPostgre
    {
        public DataTable GetSitePlayerRange(Sites site, int start, int count)
        {
            throw new NotImplementedException("issue 9: player stats");
        }

        public int GetSitePlayerCount(Sites site)
        {
            throw new NotImplementedException("issue 9: player stats");
        }

        public DataTable GetPlayerCashStats(string playerName, DateTime from, DateTime to, Sites site)
        {
            throw new NotImplementedException("issue 9: player stats");
        }

        public DataTable GetPlayerTournamentStats(string playerName, DateTime from, DateTime to, Sites site)
        {
            throw new NotImplementedException("issue 9: player stats");
        }

        public List<PlayerStats> GetAggregateStats(List<DataTable> stats)
        {
            throw new NotImplementedException("issue 9: player stats");
        }
    }
}
