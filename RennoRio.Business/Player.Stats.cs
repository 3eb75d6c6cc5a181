using System;
using System.Collections.Generic;

namespace RennoRio.Business
{
    public partial class Player
    {
        /// <summary>
        /// The player's stats per game type and size from his cash and tournament hands on his
        /// site in every database of GlobalController.Databases.
        /// </summary>
        public List<PlayerStats> GetAllStats()
        {
            return CacheManager.ReadStats(Name, GlobalController.Databases, Site, true, true);
        }
    }
}
