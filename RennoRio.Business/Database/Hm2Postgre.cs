/*
 * Stores each player's manual notes as one newline-joined text per player. GetPlayerManualNotes
 * splits the stored text back into separate notes. SetPlayerManualNotes joins the list and upserts
 * it, replacing all earlier notes of that player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;

namespace RennoRio.Business.Database
{
    /// <summary>
    /// The host's database, with the host's manual player notes (one text per player in its
    /// player_manual_notes table, one note a line).
    /// </summary>
    public class Hm2Postgre : AbstractPostgre
    {
        public Hm2Postgre()
        {
            IsHem = true;
        }

        public List<string> GetPlayerManualNotes(int playerId)
        {
            using (NpgsqlConnection connection = Open())
            {
                string text = Command(connection, "SELECT note FROM player_manual_notes WHERE player_id = @player", "player", playerId).ExecuteScalar() as string;
                // A missing row or NULL note gives an empty list; Trim also drops the '\r' of CRLF
                // text, so "a\r\n\n b" reads as ["a", "b"]. A note that itself contains '\n' comes
                // back as several notes.
                return (text ?? "").Split('\n').Select(n => n.Trim()).Where(n => n != "").ToList();
            }
        }

        public void SetPlayerManualNotes(int playerId, List<string> notes)
        {
            // An empty list stores "", which reads back as an empty list.
            using (NpgsqlConnection connection = Open())
                Command(connection, "INSERT INTO player_manual_notes (player_id, note) VALUES (@player, @note) ON CONFLICT (player_id) DO UPDATE SET note = @note",
                    "player", playerId, "note", string.Join("\n", notes)).ExecuteNonQuery();
        }
    }
}
