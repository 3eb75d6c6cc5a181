/*
 * Connects to the host's PostgreSQL databases and keeps this library's notes beside the host's
 * hands and players. GetDatabases finds the databases on a server and prepares each one with
 * CheckDatabase. Every other method goes through Open, Command, Query and Execute, which give it a
 * fresh connection with named parameters. PersistRead merges a note into a player's in-memory
 * DbNotes, and players handed to MarkPending wait in a queue. ProcessPendingInserts then rewrites
 * each queued player's rows in nc_notes, nc_note_hands, nc_note_texts and nc_scatter_points.
 * LoadPlayer and ReadNote turn those rows back into objects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Npgsql;

namespace RennoRio.Business.Database
{
    /// <summary>
    /// One of the host's PostgreSQL databases: the hands and players the host keeps, and the
    /// notes this library keeps beside them (tables in schema.sql).
    /// </summary>
    public abstract partial class AbstractPostgre
    {
        /// <summary>
        /// The last hand ids processed per game and table type.
        /// </summary>
        public class MaxHands
        {
            /// <summary>
            /// Each value stays zero when nothing has been processed, because GetLastHandsProcessed
            /// leaves the defaults when nc_last_hands has no row.
            /// </summary>
            public long HoldemCash { get; set; }
            public long HoldemTournament { get; set; }
            public long OmahaCash { get; set; }
            public long OmahaTournament { get; set; }
        }

        /// <summary>
        /// Players waiting for ProcessPendingInserts, keyed by player id, so a player marked twice
        /// keeps a single entry. Every access locks on this dictionary.
        /// </summary>
        private readonly Dictionary<int, Player> pendingPlayers = new Dictionary<int, Player>();

        public string Name { get; set; }
        public bool IsHem { get; set; }
        /// <summary>
        /// Written as icon_id 1 (otherwise 0) on every note text this database stores.
        /// </summary>
        public bool IsHighlight { get; set; }
        /// <summary>
        /// Makes NoteText put a blank line between prefix groups.
        /// </summary>
        public bool IsSeparateGroupsWithSpace { get; set; }
        /// <summary>
        /// True while ProcessPendingInserts writes. Its finally block resets it, even when the
        /// write fails.
        /// </summary>
        public bool IsSaving { get; set; }

        /// <summary>
        /// How to reach this database.
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// The higher of the last hold'em and omaha cash hand ids processed.
        /// </summary>
        public long MaximumCashHandProcessed
        {
            get
            {
                // Queries nc_last_hands on every read. For example, hold'em 500 and omaha 320 give
                // 500.
                MaxHands hands = GetLastHandsProcessed();
                return Math.Max(hands.HoldemCash, hands.OmahaCash);
            }
        }

        /// <summary>
        /// The connection comes back already open, so an unreachable server throws here and not at
        /// the first command. Every caller disposes of it.
        /// </summary>
        internal NpgsqlConnection Open()
        {
            NpgsqlConnection connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        internal static NpgsqlCommand Command(NpgsqlConnection connection, string sql, params object[] nameValuePairs)
        {
            NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            for (int i = 0; i < nameValuePairs.Length; i += 2)
                command.Parameters.AddWithValue((string)nameValuePairs[i], nameValuePairs[i + 1] ?? DBNull.Value);
            return command;
        }

        /// <summary>
        /// Loads every row into a DataTable before the connection closes, so callers can read the
        /// result afterwards. Callers index the columns by the SELECT names and aliases.
        /// </summary>
        private DataTable Query(string sql, params object[] nameValuePairs)
        {
            using (NpgsqlConnection connection = Open())
            using (NpgsqlCommand command = Command(connection, sql, nameValuePairs))
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                DataTable table = new DataTable();
                table.Load(reader);
                return table;
            }
        }

        /// <summary>
        /// Runs one or more statements that return no rows. The connection is closed again as soon
        /// as the statements finish.
        /// </summary>
        private void Execute(string sql, params object[] nameValuePairs)
        {
            using (NpgsqlConnection connection = Open())
            using (NpgsqlCommand command = Command(connection, sql, nameValuePairs))
                command.ExecuteNonQuery();
        }

        /// <summary>
        /// The database dbName names, or else every database on the server that holds the host's
        /// tables (players and hands), each with the library's own tables (CheckDatabase); an
        /// unreachable server gives an empty list and a logged error.
        /// </summary>
        public static List<AbstractPostgre> GetDatabases(string serverName, int port, string userName, string password, string dbName, bool isLogging)
        {
            List<AbstractPostgre> result = new List<AbstractPostgre>();
            // Starts on the maintenance database postgres without pooling. It is used only to list
            // the databases and to probe each one.
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder
            {
                Host = serverName, Port = port, Username = userName, Password = password, Database = "postgres", Pooling = false
            };
            try
            {
                List<string> names = new List<string>();
                // A named database is taken as it is. Without a name, every database that accepts
                // connections and is not a template is listed, in name order.
                if (!string.IsNullOrEmpty(dbName))
                    names.Add(dbName);
                else
                    using (NpgsqlConnection connection = new NpgsqlConnection(builder.ConnectionString))
                    {
                        connection.Open();
                        using (NpgsqlCommand command = Command(connection, "SELECT datname FROM pg_database WHERE datallowconn AND NOT datistemplate ORDER BY datname"))
                        using (NpgsqlDataReader reader = command.ExecuteReader())
                            while (reader.Read())
                                names.Add(reader.GetString(0));
                    }

                foreach (string name in names)
                {
                    // The builder is reused, with each name replacing Database. The stored
                    // connection string turns pooling on, while the probe below uses the unpooled
                    // string.
                    builder.Database = name;
                    NpgsqlConnectionStringBuilder pooled = new NpgsqlConnectionStringBuilder(builder.ConnectionString) { Pooling = true };
                    Hm2Postgre database = new Hm2Postgre { Name = name, ConnectionString = pooled.ConnectionString };
                    try
                    {
                        using (NpgsqlConnection connection = new NpgsqlConnection(builder.ConnectionString))
                        {
                            connection.Open();
                            // to_regclass gives NULL for a missing table, so the query is true
                            // only when both public.players and public.hands exist. A listed
                            // database without them is skipped, but a database named in dbName is
                            // kept anyway.
                            using (NpgsqlCommand command = Command(connection, "SELECT to_regclass('public.players') IS NOT NULL AND to_regclass('public.hands') IS NOT NULL"))
                                if (!(bool)command.ExecuteScalar() && string.IsNullOrEmpty(dbName))
                                    continue;
                        }
                        // CheckDatabase runs inside the try. A database whose tables cannot be
                        // created is therefore logged and left out, and the search carries on with
                        // the next name.
                        database.CheckDatabase();
                    }
                    catch (NpgsqlException ex)
                    {
                        Logger.WriteError("opening database " + name + " on " + serverName + ":" + port + ": " + ex.Message);
                        continue;
                    }
                    result.Add(database);
                    if (isLogging)
                        Logger.WriteLog("found database " + name);
                }
            }
            catch (Exception ex)
            {
                // Any failure outside the per-database catch, such as not reaching the server to
                // list the databases, empties the whole list rather than returning part of it.
                Logger.WriteError("reading databases of " + serverName + ":" + port + ": " + ex.Message);
                result.Clear();
            }
            return result;
        }

        /// <summary>
        /// The host's id of a site (the site_id of its players and hands tables).
        /// </summary>
        public static int GetHemSite(Sites site)
        {
            // Any site without a case here gives 0.
            switch (site)
            {
                case Sites.PokerStars:
                    return 1;
                case Sites.FullTilt:
                    return 2;
                case Sites.Party:
                    return 3;
                case Sites.OnGame:
                    return 4;
                default:
                    return 0;
            }
        }

        internal static Sites GetSite(int hemSite)
        {
            // Inverts GetHemSite by trying the Sites values in declaration order and returning the
            // first one whose host id matches. An id that no site maps to gives Sites.None.
            foreach (Sites site in Enum.GetValues(typeof(Sites)))
                if (GetHemSite(site) == hemSite)
                    return site;
            return Sites.None;
        }

        /// <summary>
        /// Creates the library's own tables (schema.sql) where they are missing.
        /// </summary>
        public void CheckDatabase()
        {
            string schema;
            // schema.sql is an embedded resource of this assembly. The whole script goes to the
            // server as a single command text.
            using (Stream stream = typeof(AbstractPostgre).Assembly.GetManifestResourceStream("RennoRio.Business.Database.schema.sql"))
            using (StreamReader reader = new StreamReader(stream))
                schema = reader.ReadToEnd();
            Execute(schema);
        }

        public void SetLastProcessedHands(long holdemCash, long holdemTournament, long omahaCash, long omahaTournament)
        {
            // Upserts the single row with id 1. The first call inserts it, and later calls
            // overwrite all four ids through ON CONFLICT (id), which needs a unique key on id.
            Execute("INSERT INTO nc_last_hands (id, holdem_cash, holdem_tournament, omaha_cash, omaha_tournament) VALUES (1, @hc, @ht, @oc, @ot) " +
                    "ON CONFLICT (id) DO UPDATE SET holdem_cash = @hc, holdem_tournament = @ht, omaha_cash = @oc, omaha_tournament = @ot",
                    "hc", holdemCash, "ht", holdemTournament, "oc", omahaCash, "ot", omahaTournament);
        }

        /// <summary>
        /// The last hand ids processed; zeros before any were.
        /// </summary>
        public MaxHands GetLastHandsProcessed()
        {
            MaxHands hands = new MaxHands();
            // Only the row with id 1 is read. The casts to long below expect bigint columns.
            DataTable table = Query("SELECT holdem_cash, holdem_tournament, omaha_cash, omaha_tournament FROM nc_last_hands WHERE id = 1");
            if (table.Rows.Count > 0)
            {
                DataRow row = table.Rows[0];
                hands.HoldemCash = (long)row["holdem_cash"];
                hands.HoldemTournament = (long)row["holdem_tournament"];
                hands.OmahaCash = (long)row["omaha_cash"];
                hands.OmahaTournament = (long)row["omaha_tournament"];
            }
            return hands;
        }

        /// <summary>
        /// Merges the note into the player's notes of this database (with its equal note, if he
        /// has one) and marks him for the next ProcessPendingInserts.
        /// </summary>
        public void PersistRead(Player player, Sites site, NoteDetails note, bool isLogging)
        {
            Player dbPlayer = player;
            // A player object that belongs to another database, or that has no positive id, is
            // swapped for this database's copy from PlayerLibrary. This way the note is stored
            // under this database's player id.
            if (player.Database != this || player.Id <= 0)
                dbPlayer = GlobalController.PlayerLibrary.GetPlayer(player.Name, site, this);
            // A null player means the host's players table here does not know him. The note is
            // then dropped, and the drop is logged only when logging is on.
            if (dbPlayer == null)
            {
                if (isLogging)
                    Logger.WriteLog("player " + player.Name + " is not in database " + Name + ", note dropped: " + note);
                return;
            }

            // Locks the player object itself, the same lock WritePlayer takes before it copies
            // DbNotes, so a merge and a write cannot interleave.
            lock (dbPlayer)
            {
                // IndexOf uses NoteDetails equality. An equal note that is already present is
                // replaced by the Combine of the two; otherwise the note is appended.
                int index = dbPlayer.DbNotes.IndexOf(note);
                if (index >= 0)
                    dbPlayer.DbNotes[index] = dbPlayer.DbNotes[index].Combine(note);
                else
                    dbPlayer.DbNotes.Add(note);
            }
            dbPlayer.LastNotesModified = DateTime.Now;
        }

        internal void MarkPending(Player player)
        {
            // A player marked again before the next write simply replaces his entry under the same
            // id.
            lock (pendingPlayers)
                pendingPlayers[player.Id] = player;
        }

        /// <summary>
        /// Writes the notes (dropping those IsMarkedForDeath), note texts and new scatter points
        /// of the players marked since the last call; in one transaction unless batch inserts are
        /// disabled, then one per player.
        /// </summary>
        public void ProcessPendingInserts(bool isDisableBatchInserts)
        {
            List<Player> players;
            lock (pendingPlayers)
            {
                // The queue is copied and emptied under the lock, and the writing happens outside
                // it. Players marked during a write wait for the next call.
                players = pendingPlayers.Values.ToList();
                pendingPlayers.Clear();
            }
            if (players.Count == 0)
                return;

            IsSaving = true;
            try
            {
                using (NpgsqlConnection connection = Open())
                {
                    // With batching, one transaction covers all the players and is committed once
                    // after the loop. With batching disabled, each player gets his own
                    // transaction, committed after his write.
                    NpgsqlTransaction transaction = isDisableBatchInserts ? null : connection.BeginTransaction();
                    foreach (Player player in players)
                    {
                        if (isDisableBatchInserts)
                            using (NpgsqlTransaction own = connection.BeginTransaction())
                            {
                                WritePlayer(connection, player);
                                own.Commit();
                            }
                        else
                            WritePlayer(connection, player);
                    }
                    if (transaction != null)
                        transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                // The players taken from the queue are not queued again, so after a failure their
                // notes are written only when they are marked once more.
                Logger.WriteError("writing notes of " + players.Count + " players to " + Name + ": " + ex.Message);
            }
            finally
            {
                IsSaving = false;
            }
        }

        private void WritePlayer(NpgsqlConnection connection, Player player)
        {
            List<NoteDetails> notes;
            List<ScatterPoint> points;
            lock (player)
            {
                // Notes marked for death are removed from the player's in-memory list for good,
                // not just skipped in this write.
                player.DbNotes.RemoveAll(n => n.IsMarkedForDeath);
                notes = new List<NoteDetails>(player.DbNotes);
                points = new List<ScatterPoint>(player.ScatterPoints);
                // Scatter points are handed over and then cleared, so each point is inserted once.
                // The notes stay in the list, because the player's note rows are rewritten in full
                // each time.
                player.ScatterPoints.Clear();
            }

            // All of the player's nc_notes and nc_note_texts rows are deleted, then inserted again
            // from the copied notes.
            Command(connection, "DELETE FROM nc_notes WHERE player_id = @player; DELETE FROM nc_note_texts WHERE player_id = @player", "player", player.Id).ExecuteNonQuery();
            foreach (NoteDetails note in notes)
            {
                // SparkRange is stored as key:value pairs joined by ';'. For example, {3:5, 10:2}
                // may become "3:5;10:2". ReadNote splits this string back into the dictionary.
                string sparks = string.Join(";", (note.SparkRange ?? new Dictionary<int, int>()).Select(s => s.Key + ":" + s.Value));
                // RETURNING note_id gives the id of the new row, cast to int. The guilty hands are
                // linked to the note by that id.
                int noteId = (int)Command(connection,
                    "INSERT INTO nc_notes (player_id, read_id, prefix, text, raw_text, instances, opportunities, net_big_blinds, gametype, gamesize, tabletype, " +
                    "min_players, max_players, min_average_stack, max_average_stack, min_occurrences, required_success, show_prefix, show_opportunities, " +
                    "show_percentage, spark_range, date_created, date_modified) VALUES (@player, @read, @prefix, @text, @raw, @instances, @opportunities, @nbb, " +
                    "@gametype, @gamesize, @tabletype, @minp, @maxp, @mins, @maxs, @occ, @success, @sprefix, @sopp, @sperc, @sparks, @now, @modified) RETURNING note_id",
                    "player", player.Id, "read", note.ReadID, "prefix", note.Prefix ?? "", "text", note.Text ?? "", "raw", note.RawText,
                    "instances", note.Instances, "opportunities", note.Opportunities, "nbb", note.NetBigBlinds,
                    "gametype", note.GameType.ToString(), "gamesize", note.GameSize.ToString(), "tabletype", note.TableType.ToString(),
                    "minp", note.MinimumPlayerRange, "maxp", note.MaximumPlayerRange, "mins", note.MinimumAverageStackRange, "maxs", note.MaximumAverageStackRange,
                    "occ", note.MinimumOccurrences, "success", note.RequiredSuccessPercentage,
                    "sprefix", note.ShowPrefix, "sopp", note.ShowOpportunities, "sperc", note.ShowPercentage,
                    "sparks", sparks, "now", DateTime.Now, "modified", note.LastModified).ExecuteScalar();
                // unnest expands the hand id array into one nc_note_hands row per hand.
                if (note.GuiltyHands != null && note.GuiltyHands.Count > 0)
                    Command(connection, "INSERT INTO nc_note_hands (note_id, hand_id) SELECT @note, unnest(@hands)",
                        "note", noteId, "hands", note.GuiltyHands.ToArray()).ExecuteNonQuery();
            }

            // Only notes that pass IsFitToBeShown reach nc_note_texts. They get one row per game
            // type and size, grouped by the two values joined with a tab. The row is dated with
            // the newest LastModified in the group.
            foreach (IGrouping<string, NoteDetails> group in notes.Where(n => n.IsFitToBeShown()).GroupBy(n => n.GameType + "\t" + n.GameSize))
            {
                NoteDetails first = group.First();
                Command(connection, "INSERT INTO nc_note_texts (player_id, gametype, gamesize, note, icon_id, date_note) VALUES (@player, @gametype, @gamesize, @note, @icon, @date)",
                    "player", player.Id, "gametype", first.GameType.ToString(), "gamesize", first.GameSize.ToString(),
                    "note", NoteText(group), "icon", IsHighlight ? 1 : 0, "date", group.Max(n => n.LastModified)).ExecuteNonQuery();
            }

            // Each point taken from the player is inserted once, with its street stored as text.
            foreach (ScatterPoint point in points)
                Command(connection, "INSERT INTO nc_scatter_points (player_id, hand_id, street, pot_ratio, strength, is_raise) VALUES (@player, @hand, @street, @ratio, @strength, @raise)",
                    "player", player.Id, "hand", point.HandID, "street", point.Street.ToString(), "ratio", point.PotRatio,
                    "strength", point.Strength, "raise", point.IsRaise).ExecuteNonQuery();
        }

        /// <summary>
        /// The notes one per line, grouped by prefix in GlobalController.OrderedPrefixes order
        /// (unknown prefixes last), groups split by a blank line when IsSeparateGroupsWithSpace.
        /// </summary>
        private string NoteText(IEnumerable<NoteDetails> notes)
        {
            // Prefixes missing from OrderedPrefixes sort at int.MaxValue, after all the known
            // ones, and a null map sends every group there. OrderBy is stable, so groups with the
            // same rank keep the order of their first note. For example, with {"A":0,"B":1}, notes
            // prefixed B, C, A come out in the order A, B, C.
            Dictionary<string, int> order = GlobalController.OrderedPrefixes ?? new Dictionary<string, int>();
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, NoteDetails> group in notes.GroupBy(n => n.Prefix ?? "").OrderBy(g => order.ContainsKey(g.Key) ? order[g.Key] : int.MaxValue))
            {
                // The blank line goes only between groups, never before the first one.
                if (text.Length > 0 && IsSeparateGroupsWithSpace)
                    text.Append("\n");
                foreach (NoteDetails note in group)
                    text.Append(note.ToString()).Append("\n");
            }
            // Drops the newline left after the last note.
            return text.ToString().TrimEnd('\n');
        }

        /// <summary>
        /// Puts each definition's totals (instances, opportunities, net big blinds) from the
        /// stored notes; definitions without notes keep theirs.
        /// </summary>
        public void UpdateDefinitionMetricsFromDatabase(List<ReadDescription> definitions)
        {
            try
            {
                // Sums each definition's notes across all players in this database. read_id is
                // matched with the definition's ID as text.
                DataTable totals = Query("SELECT read_id, sum(instances) AS instances, sum(opportunities) AS opportunities, sum(net_big_blinds) AS nbb " +
                                         "FROM nc_notes WHERE read_id IS NOT NULL GROUP BY read_id");
                foreach (DataRow row in totals.Rows)
                    foreach (ReadDescription definition in definitions.Where(d => d.ID.ToString() == (string)row["read_id"]))
                    {
                        // The casts expect instances and opportunities as long and net big blinds
                        // as decimal. A failed cast is caught below and logged in the same way as
                        // a query error.
                        definition.TotalInstances = (long)row["instances"];
                        definition.TotalOpportunities = (long)row["opportunities"];
                        definition.TotalNetBigBlinds = (decimal)row["nbb"];
                    }
            }
            catch (Exception ex)
            {
                Logger.WriteError("reading definition totals from " + Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes every note, note text and the last processed hands, so that notes are taken
        /// again from the first hand; scatter points too when asked.
        /// </summary>
        public void ClearNotes(bool isClearScatterPoints, bool isLogging)
        {
            // The queue is emptied first, so players marked before the clear are not written by a
            // later ProcessPendingInserts.
            lock (pendingPlayers)
                pendingPlayers.Clear();
            // Removing the nc_last_hands row makes GetLastHandsProcessed return zeros. Hands are
            // then taken again from the first one.
            Execute("DELETE FROM nc_note_hands; DELETE FROM nc_notes; DELETE FROM nc_note_texts; DELETE FROM nc_last_hands");
            if (isClearScatterPoints)
                ClearScatterPoints();
            if (isLogging)
                Logger.WriteLog("cleared notes of database " + Name);
        }

        public void ClearScatterPoints()
        {
            Execute("DELETE FROM nc_scatter_points");
        }

        /// <summary>
        /// The players who have notes here, taken from (and put into) GlobalController.PlayerLibrary.
        /// </summary>
        public List<Player> GetPlayersWithNotes()
        {
            // DISTINCT keeps each player once, however many notes he has.
            return PlayersOf(Query("SELECT DISTINCT player_id FROM nc_notes ORDER BY player_id"));
        }

        public List<Player> GetPlayersWithNotesBySite(Sites site)
        {
            // Narrowed to the site by joining the host's players table on site_id.
            return PlayersOf(Query("SELECT DISTINCT n.player_id FROM nc_notes n JOIN players p ON p.player_id = n.player_id WHERE p.site_id = @site ORDER BY n.player_id",
                "site", GetHemSite(site)));
        }

        private List<Player> PlayersOf(DataTable ids)
        {
            List<Player> players = new List<Player>();
            foreach (DataRow row in ids.Rows)
            {
                // PlayerLibrary looks the id up in this database. Ids it returns no player for are
                // skipped.
                Player player = GlobalController.PlayerLibrary.GetPlayer((int)row["player_id"], this);
                if (player != null)
                    players.Add(player);
            }
            return players;
        }

        /// <summary>
        /// The player with that name on that site, or with that id, with his notes; null when
        /// the host's players table does not hold him.
        /// </summary>
        internal Player LoadPlayer(string name, Sites site, int id)
        {
            // A non-null name selects by name and site and ignores id, while a null name selects
            // by id. Only the first returned row becomes the player.
            DataTable table = name != null
                ? Query("SELECT player_id, playername, site_id FROM players WHERE playername = @name AND site_id = @site", "name", name, "site", GetHemSite(site))
                : Query("SELECT player_id, playername, site_id FROM players WHERE player_id = @id", "id", id);
            if (table.Rows.Count == 0)
                return null;

            Player player = new Player
            {
                Id = (int)table.Rows[0]["player_id"],
                Name = (string)table.Rows[0]["playername"],
                Site = GetSite((int)table.Rows[0]["site_id"]),
                Database = this
            };
            // ARRAY(...) gathers each note's hand ids into a single column, which is an empty
            // array for a note with no hands. This lets ReadNote cast the column to int[].
            DataTable notes = Query("SELECT n.*, ARRAY(SELECT hand_id FROM nc_note_hands g WHERE g.note_id = n.note_id) AS hands FROM nc_notes n " +
                                    "WHERE n.player_id = @id ORDER BY n.note_id", "id", player.Id);
            foreach (DataRow row in notes.Rows)
                player.DbNotes.Add(ReadNote(row, player));
            return player;
        }

        private static NoteDetails ReadNote(DataRow row, Player player)
        {
            // read_id and raw_text are read with as, so NULL becomes null. Every other column is
            // cast directly and throws on NULL.
            NoteDetails note = new NoteDetails
            {
                ReadID = row["read_id"] as string,
                Prefix = (string)row["prefix"],
                Text = (string)row["text"],
                RawText = row["raw_text"] as string,
                Instances = (int)row["instances"],
                Opportunities = (int)row["opportunities"],
                NetBigBlinds = (decimal)row["net_big_blinds"],
                GameType = (GameTypes)Enum.Parse(typeof(GameTypes), (string)row["gametype"]),
                GameSize = (GameSizes)Enum.Parse(typeof(GameSizes), (string)row["gamesize"]),
                TableType = (TableTypes)Enum.Parse(typeof(TableTypes), (string)row["tabletype"]),
                MinimumPlayerRange = (int)row["min_players"],
                MaximumPlayerRange = (int)row["max_players"],
                MinimumAverageStackRange = (int)row["min_average_stack"],
                MaximumAverageStackRange = (int)row["max_average_stack"],
                MinimumOccurrences = (int)row["min_occurrences"],
                RequiredSuccessPercentage = (int)row["required_success"],
                ShowPrefix = (bool)row["show_prefix"],
                ShowOpportunities = (bool)row["show_opportunities"],
                ShowPercentage = (bool)row["show_percentage"],
                LastModified = (DateTime)row["date_modified"],
                GuiltyHands = new List<int>((int[])row["hands"]),
                Player = player,
                PlayerName = player.Name
            };
            // Reverses the ';'-joined key:value format that WritePlayer writes. An empty string
            // gives no entries, and a repeated key keeps the last value.
            foreach (string spark in ((string)row["spark_range"]).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                note.SparkRange[int.Parse(spark.Split(':')[0])] = int.Parse(spark.Split(':')[1]);
            // Links the definition whose ID matches read_id as text. Without loaded definitions,
            // or without a match, Definition is not set.
            if (note.ReadID != null && GlobalController.NoteDefinitions != null)
                note.Definition = GlobalController.NoteDefinitions.FirstOrDefault(d => d.ID.ToString() == note.ReadID);
            return note;
        }

        /// <summary>
        /// The definition (note_id), game number and hand history of each hand behind the
        /// player's notes.
        /// </summary>
        public DataTable GetPlayerNoteHistory(int playerId)
        {
            // read_id is returned under the name note_id. abs(g.hand_id) lets hand ids stored as
            // negative numbers still find their hand.
            return Query("SELECT n.read_id AS note_id, h.gamenumber, h.handhistory FROM nc_notes n JOIN nc_note_hands g ON g.note_id = n.note_id " +
                         "JOIN hands h ON h.hand_id = abs(g.hand_id) WHERE n.player_id = @player ORDER BY h.gamenumber", "player", playerId);
        }

        /// <summary>
        /// Every player's note text per game type and size, and the host's manual notes of each
        /// player as a row of their own (no game type and size, one note a line): player_id,
        /// playername, note, icon_id, date_note, gametype, gamesize.
        /// </summary>
        public DataTable GetNoteSummary()
        {
            // UNION ALL appends the manual notes with NULL icon, date, game type and size. NULLS
            // FIRST puts each player's manual notes before his game-specific texts.
            return Query("SELECT t.player_id, p.playername, t.note, t.icon_id, t.date_note, t.gametype, t.gamesize FROM nc_note_texts t " +
                         "JOIN players p ON p.player_id = t.player_id UNION ALL " +
                         "SELECT m.player_id, p.playername, m.note, NULL, NULL, NULL, NULL FROM player_manual_notes m " +
                         "JOIN players p ON p.player_id = m.player_id ORDER BY playername, gametype NULLS FIRST, gamesize");
        }

        /// <summary>
        /// The hands whose ids the comma-separated list names, in id order.
        /// </summary>
        public List<DbHand> GetHands(string handIds, string playerName, string site, string gameType)
        {
            // Empty entries, such as the gap in "1,,2", are skipped, but int.Parse throws on any
            // entry that is not a number. hand_id = ANY(@ids) selects every listed id in a single
            // query.
            int[] ids = handIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            return Query("SELECT handhistory FROM hands WHERE hand_id = ANY(@ids) ORDER BY hand_id", "ids", ids).Rows
                .Cast<DataRow>().Select(r => new DbHand { HandHistory = (string)r["handhistory"] }).ToList();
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
