/*
 * Stand-in for the host's database tables and the host's own import of hand-history files into
 * them, which can't be had here. AbstractPostgre.GetDatabases finds a database by the players
 * and hands tables. The tables (PostgreSQL, schema "public"):
 *
 *   players (player_id serial PK, playername text, site_id integer; unique (playername, site_id))
 *       site_id is AbstractPostgre.GetHemSite(site): 1 PokerStars, 2 FullTilt, 3 Party, 4 OnGame.
 *   hands (hand_id serial PK, gamenumber bigint, site_id integer, gametype text ("Holdem" or
 *          "Omaha", the GameTypes name), is_tournament boolean, bigblind numeric, seats integer
 *          (players dealt in), handtimestamp timestamp, handhistory text; unique (gamenumber, site_id))
 *       hand_id is Hand.ID, gamenumber is Hand.HandNumber, handhistory is Hand.Text.
 *   hand_players (hand_id integer, player_id integer, net_amount numeric (won minus put in),
 *          net_bb numeric (net_amount in big blinds), vpip boolean (called, bet or raised
 *          preflop), pfr boolean (raised preflop); PK (hand_id, player_id))
 *   player_manual_notes (player_id integer PK, note text (the host's manual notes, one a line))
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Npgsql;
using RennoRio.Business;
using RennoRio.Business.Database;

namespace Stubs
{
    /// <summary>
    /// Creates the host's tables and imports hand-history files into them, as the host does.
    /// </summary>
    public static class HostDatabase
    {
        public const string Schema = @"
CREATE TABLE IF NOT EXISTS players (
    player_id serial PRIMARY KEY, playername text NOT NULL, site_id integer NOT NULL, UNIQUE (playername, site_id));
CREATE TABLE IF NOT EXISTS hands (
    hand_id serial PRIMARY KEY, gamenumber bigint NOT NULL, site_id integer NOT NULL, gametype text NOT NULL,
    is_tournament boolean NOT NULL, bigblind numeric NOT NULL, seats integer NOT NULL, handtimestamp timestamp NOT NULL,
    handhistory text NOT NULL, UNIQUE (gamenumber, site_id));
CREATE TABLE IF NOT EXISTS hand_players (
    hand_id integer NOT NULL REFERENCES hands, player_id integer NOT NULL REFERENCES players,
    net_amount numeric NOT NULL, net_bb numeric NOT NULL, vpip boolean NOT NULL, pfr boolean NOT NULL,
    PRIMARY KEY (hand_id, player_id));
CREATE TABLE IF NOT EXISTS player_manual_notes (
    player_id integer PRIMARY KEY REFERENCES players, note text NOT NULL);";

        public static void CreateTables(string connectionString)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                new NpgsqlCommand(Schema, connection).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Imports every hand of the .txt files in the folder (or of the one file) that is not
        /// in the tables yet; returns how many hands were added.
        /// </summary>
        public static int Import(string connectionString, string path)
        {
            string[] files = Directory.Exists(path) ? Directory.GetFiles(path, "*.txt") : new[] { path };
            int added = 0;
            using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                foreach (string file in files.OrderBy(f => f))
                    foreach (Hand hand in HandHistoryParser.ParseAll(File.ReadAllText(file)))
                        if (AddHand(connection, hand))
                            added++;
            }
            return added;
        }

        private static bool AddHand(NpgsqlConnection connection, Hand hand)
        {
            int site = AbstractPostgre.GetHemSite(hand.Table.Site);
            using (NpgsqlTransaction transaction = connection.BeginTransaction())
            {
                object handId = Command(connection,
                    "INSERT INTO hands (gamenumber, site_id, gametype, is_tournament, bigblind, seats, handtimestamp, handhistory) " +
                    "VALUES (@number, @site, @type, @tournament, @bb, @seats, @time, @text) ON CONFLICT DO NOTHING RETURNING hand_id",
                    "number", hand.HandNumber, "site", site, "type", hand.GameType.ToString(), "tournament", hand.Table.TableType == TableTypes.Tournament,
                    "bb", hand.BigBlind, "seats", hand.PlayersDealtCount, "time", HandTime(hand.Text), "text", hand.Text).ExecuteScalar();
                if (handId == null)
                    return false;

                foreach (TablePlayer player in hand.PlayersByName.Values)
                {
                    int playerId = (int)Command(connection,
                        "INSERT INTO players (playername, site_id) VALUES (@name, @site) ON CONFLICT (playername, site_id) DO UPDATE SET playername = @name RETURNING player_id",
                        "name", player.Name, "site", site).ExecuteScalar();
                    List<PreflopAction> preflop = player.CurrentHand.PreFlopActions;
                    decimal net = player.CurrentHand.Stats.NetAmount;
                    Command(connection, "INSERT INTO hand_players (hand_id, player_id, net_amount, net_bb, vpip, pfr) VALUES (@hand, @player, @net, @netbb, @vpip, @pfr)",
                        "hand", handId, "player", playerId, "net", net, "netbb", hand.BigBlind > 0 ? net / hand.BigBlind : 0,
                        "vpip", preflop.Any(a => a.MyReaction == TableActions.Call || a.MyReaction == TableActions.Bet || a.MyReaction == TableActions.Raise),
                        "pfr", preflop.Any(a => a.MyReaction == TableActions.Raise)).ExecuteNonQuery();
                }
                transaction.Commit();
                return true;
            }
        }

        /// <summary>
        /// The time in the hand's first line ("... - 2024/01/31 20:15:00 ET"); now when there is none.
        /// </summary>
        private static DateTime HandTime(string text)
        {
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(text, @"(\d{4}/\d{2}/\d{2} \d{1,2}:\d{2}:\d{2})");
            DateTime time;
            if (match.Success && DateTime.TryParseExact(match.Groups[1].Value, "yyyy/MM/dd H:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out time))
                return time;
            return DateTime.Now;
        }

        private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, params object[] nameValuePairs)
        {
            NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            for (int i = 0; i < nameValuePairs.Length; i += 2)
                command.Parameters.AddWithValue((string)nameValuePairs[i], nameValuePairs[i + 1]);
            return command;
        }
    }
}
