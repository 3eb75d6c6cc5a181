using System;
using System.Collections.Generic;
using System.Data;

namespace RennoRio.Business.Database
{
    /// <summary>
    /// One of the host's PostgreSQL databases: the hands and players the host keeps, and the
    /// notes this library keeps beside them.
    /// </summary>
    public abstract partial class AbstractPostgre
    {
        /// <summary>
        /// The last hand ids processed per game and table type.
        /// </summary>
        public class MaxHands
        {
            public long HoldemCash { get; set; }
            public long HoldemTournament { get; set; }
            public long OmahaCash { get; set; }
            public long OmahaTournament { get; set; }
        }

        public string Name { get; set; }
        public string DbName { get; set; }
        public bool IsHem { get; set; }
        public bool IsHighlight { get; set; }
        public bool IsSeparateGroupsWithSpace { get; set; }
        public bool IsSaving { get; set; }

        public long MaximumCashHandProcessed
        {
            get { throw new NotImplementedException("issue 6: databases"); }
        }

        public static List<AbstractPostgre> GetDatabases(string serverName, int port, string userName, string password, string dbName, bool isLogging)
        {
            throw new NotImplementedException("issue 6: databases");
        }

        public static int GetHemSite(Sites site)
        {
            throw new NotImplementedException("issue 6: databases");
        }

        public void CheckDatabase()
        {
            throw new NotImplementedException("issue 6: databases");
        }

        public void SetLastProcessedHands(long holdemCash, long holdemTournament, long omahaCash, long omahaTournament)
        {
            throw new NotImplementedException("issue 6: databases");
        }

        public MaxHands GetLastHandsProcessed()
        {
            throw new NotImplementedException("issue 6: databases");
        }

        public void PersistRead(Player player, Sites site, NoteDetails note, bool isLogging)
        {
            throw new NotImplementedException("issue 6: databases");
        }

        public void ProcessPendingInserts(bool isDisableBatchInserts)
        {
            throw new NotImplementedException("issue 6: databases");
        }

        public void UpdateDefinitionMetricsFromDatabase(List<ReadDescription> definitions)
        {
            throw new NotImplementedException("issue 6: databases");
        }

        public void ClearNotes(bool isClearScatterPoints, bool isLogging)
        {
            throw new NotImplementedException("issue 6: databases");
        }

        public void ClearScatterPoints()
        {
            throw new NotImplementedException("issue 6: databases");
        }

        public List<Player> GetPlayersWithNotes()
        {
            throw new NotImplementedException("issue 6: databases");
        }

        public List<Player> GetPlayersWithNotesBySite(Sites site)
        {
            throw new NotImplementedException("issue 6: databases");
        }

        public DataTable GetPlayerNoteHistory(int playerId)
        {
            throw new NotImplementedException("issue 6: databases");
        }

        public DataTable GetNoteSummary()
        {
            throw new NotImplementedException("issue 6: databases");
        }

        public List<DbHand> GetHands(string handIds, string playerName, string site, string gameType)
        {
            throw new NotImplementedException("issue 6: databases");
        }
    }

    /// <summary>
    /// A hand as the host's hands table holds it.
    /// </summary>
    public class DbHand
    {
        public string HandHistory { get; set; }
    }
}
