using System;
using System.Collections.Generic;

namespace RennoRio.Business.Database
{
    /// <summary>
    /// The host's database, with the host's manual player notes.
    /// </summary>
    public class Hm2Postgre : AbstractPostgre
    {
        public List<string> GetPlayerManualNotes(int playerId)
        {
            throw new NotImplementedException("issue 6: databases");
        }

        public void SetPlayerManualNotes(int playerId, List<string> notes)
        {
            throw new NotImplementedException("issue 6: databases");
        }
    }
}
