/*
 * Reads the host's hands that come after the last processed ids, which are kept separately for
 * hold'em and omaha in cash and in tournaments. HandsAfterLastProcessed holds the FROM and WHERE
 * that both queries share. GetHandsToProcess uses it to return the next batch as StreamedHand
 * rows, and CountHandsToProcess uses it to count how many remain, so the two always agree on which
 * hands are pending.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;

namespace RennoRio.Business.Database
{
    public abstract partial class AbstractPostgre
    {
        private const string HandsAfterLastProcessed =
            " FROM hands WHERE (gametype = 'Holdem' AND NOT is_tournament AND hand_id > @hc)" +
            " OR (gametype = 'Holdem' AND is_tournament AND hand_id > @ht)" +
            " OR (gametype = 'Omaha' AND NOT is_tournament AND hand_id > @oc)" +
            " OR (gametype = 'Omaha' AND is_tournament AND hand_id > @ot)";

        /// <summary>
        /// The next hands of the host's hands table after the last processed ids, oldest first.
        /// </summary>
        internal List<StreamedHand> GetHandsToProcess(long holdemCash, long holdemTournament, long omahaCash, long omahaTournament, int count)
        {
            List<StreamedHand> hands = new List<StreamedHand>();
            // The rows come back in hand_id order, at most count of them. The columns are read by
            // position, so the reader indices below must follow the order of the SELECT list.
            using (NpgsqlConnection connection = Open())
            using (NpgsqlCommand command = Command(connection,
                "SELECT hand_id, site_id, gametype, is_tournament, bigblind, handtimestamp, handhistory" + HandsAfterLastProcessed + " ORDER BY hand_id LIMIT @count",
                "hc", holdemCash, "ht", holdemTournament, "oc", omahaCash, "ot", omahaTournament, "count", count))
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    hands.Add(new StreamedHand
                    {
                        ID = reader.GetInt32(0),
                        Site = GetSite(reader.GetInt32(1)),
                        GameType = (GameTypes)Enum.Parse(typeof(GameTypes), reader.GetString(2)),
                        TableType = reader.GetBoolean(3) ? TableTypes.Tournament : TableTypes.Cash,
                        BigBlind = reader.GetDecimal(4),
                        Time = reader.GetDateTime(5),
                        HandHistory = reader.GetString(6)
                    });
                }
            }
            return hands;
        }

        /// <summary>
        /// Counts the same hands as GetHandsToProcess, but without its LIMIT. count(*) arrives as a
        /// long, which is why the cast works.
        /// </summary>
        internal long CountHandsToProcess(long holdemCash, long holdemTournament, long omahaCash, long omahaTournament)
        {
            return (long)Query("SELECT count(*)" + HandsAfterLastProcessed,
                "hc", holdemCash, "ht", holdemTournament, "oc", omahaCash, "ot", omahaTournament).Rows[0][0];
        }
    }

    /// <summary>
    /// A row of the host's hands table, as the hand stream reads it.
    /// </summary>
    internal class StreamedHand
    {
        public int ID { get; set; }
        public Sites Site { get; set; }
        public GameTypes GameType { get; set; }
        public TableTypes TableType { get; set; }
        public decimal BigBlind { get; set; }
        public DateTime Time { get; set; }
        public string HandHistory { get; set; }
    }
}
