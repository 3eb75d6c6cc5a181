using System;
using System.Collections.Generic;

namespace RennoRio.Business
{
    public partial class Player
    {
        public List<PlayerStats> GetAllStats()
        {
            throw new NotImplementedException("issue 9: colour rules and player stats");
        }
    }
}
