using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RennoRio.Business.Database
{
    public abstract partial class AbstractPostgre
    {
        /// <summary>
        /// Up to count player names (column playername) of the site from the start'th on, by name.
        /// </summary>
        public DataTable GetSitePlayerRange(Sites site, int start, int count)
        {
            return Query("SELECT playername FROM players WHERE site_id = @site ORDER BY playername, player_id OFFSET @start LIMIT @count",
                "site", GetHemSite(site), "start", start, "count", count);
        }

        public int GetSitePlayerCount(Sites site)
        {
            return Convert.ToInt32(Query("SELECT count(*) FROM players WHERE site_id = @site", "site", GetHemSite(site)).Rows[0][0]);
        }

        /// <summary>
        /// The player's cash hands on the site between the dates, counted per game type and seats
        /// dealt in: gametype, seats, hands, vpip_hands, pfr_hands, net_bb.
        /// </summary>
        public DataTable GetPlayerCashStats(string playerName, DateTime from, DateTime to, Sites site)
        {
            return GetPlayerStats(playerName, from, to, site, false);
        }

        /// <summary>
        /// As GetPlayerCashStats, for the player's tournament hands.
        /// </summary>
        public DataTable GetPlayerTournamentStats(string playerName, DateTime from, DateTime to, Sites site)
        {
            return GetPlayerStats(playerName, from, to, site, true);
        }

        private DataTable GetPlayerStats(string playerName, DateTime from, DateTime to, Sites site, bool isTournament)
        {
            return Query("SELECT h.gametype, h.seats, count(*) AS hands, count(*) FILTER (WHERE hp.vpip) AS vpip_hands, " +
                         "count(*) FILTER (WHERE hp.pfr) AS pfr_hands, sum(hp.net_bb) AS net_bb " +
                         "FROM hand_players hp JOIN players p ON p.player_id = hp.player_id JOIN hands h ON h.hand_id = hp.hand_id " +
                         "WHERE p.playername = @name AND p.site_id = @site AND h.is_tournament = @tournament AND h.handtimestamp BETWEEN @from AND @to " +
                         "GROUP BY h.gametype, h.seats",
                "name", playerName, "site", GetHemSite(site), "tournament", isTournament, "from", from, "to", to);
        }

        /// <summary>
        /// Joins the rows of GetPlayerCashStats / GetPlayerTournamentStats (of one or more
        /// databases) into one PlayerStats per game type and size: VPIP and PFR in percent of the
        /// hands, win rate in big blinds per 100 hands, VpipSample the hands.
        /// </summary>
        public List<PlayerStats> GetAggregateStats(List<DataTable> stats)
        {
            List<PlayerStats> result = new List<PlayerStats>();
            var groups = stats.SelectMany(t => t.Rows.Cast<DataRow>())
                .GroupBy(r => new { Type = (GameTypes)Enum.Parse(typeof(GameTypes), (string)r["gametype"]), Size = GetGameSize((int)r["seats"]) });
            foreach (var group in groups)
            {
                decimal hands = group.Sum(r => Convert.ToDecimal(r["hands"]));
                result.Add(new PlayerStats
                {
                    GameType = group.Key.Type,
                    GameSize = group.Key.Size,
                    VpipSample = (int)hands,
                    Vpip = 100 * group.Sum(r => Convert.ToDecimal(r["vpip_hands"])) / hands,
                    BetRaisePre = 100 * group.Sum(r => Convert.ToDecimal(r["pfr_hands"])) / hands,
                    WinRate = 100 * group.Sum(r => Convert.ToDecimal(r["net_bb"])) / hands
                });
            }
            return result;
        }

        /// <summary>
        /// Two players dealt in are heads-up, up to six six-max, more full ring.
        /// </summary>
        private static GameSizes GetGameSize(int seats)
        {
            if (seats == 2)
            {
                return GameSizes.HeadsUp;
            }
            return seats > 6 ? GameSizes.FullRing : GameSizes.SixMax;
        }
    }
}
