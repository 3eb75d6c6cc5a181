using System;
using System.IO;
using Npgsql;
using RennoRio.Business.Database;
using Stubs;

namespace NoteCaddy.Tests
{
    /// <summary>
    /// A PostgreSQL database of its own for one test (server from the NOTECADDY_PG_* variables):
    /// created with the host's tables (stubs/HostDatabase.cs), filled through
    /// the stand-in import, dropped on Dispose.
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        public static string Host { get { return Setting("HOST", "localhost"); } }
        public static int Port { get { return int.Parse(Setting("PORT", "5432")); } }
        public static string User { get { return Setting("USER", "postgres"); } }
        public static string Password { get { return Setting("PASSWORD", "postgres"); } }

        public string Name { get; private set; }

        /// <summary>
        /// The database as the library finds it (GetDatabases with its name, which adds the
        /// library's own tables).
        /// </summary>
        public Hm2Postgre Database { get; private set; }

        public TestDatabase()
        {
            Name = "nc_test_" + Guid.NewGuid().ToString("N");
            Execute(ConnectionString("postgres"), "CREATE DATABASE " + Name);
            HostDatabase.CreateTables(ConnectionString(Name));
            Database = (Hm2Postgre)AbstractPostgre.GetDatabases(Host, Port, User, Password, Name, false)[0];
        }

        /// <summary>
        /// Imports hand-history text as the host would; returns how many hands were added.
        /// </summary>
        public int Import(string handHistories)
        {
            string file = Path.Combine(Path.GetTempPath(), Name + "-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, handHistories);
            try
            {
                return HostDatabase.Import(ConnectionString(Name), file);
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// The first value of a query on this database.
        /// </summary>
        public object Scalar(string sql)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString(Name)))
            {
                connection.Open();
                return new NpgsqlCommand(sql, connection).ExecuteScalar();
            }
        }

        public void Dispose()
        {
            NpgsqlConnection.ClearAllPools();
            Execute(ConnectionString("postgres"), "DROP DATABASE IF EXISTS " + Name + " WITH (FORCE)");
        }

        public static string ConnectionString(string database)
        {
            return new NpgsqlConnectionStringBuilder { Host = Host, Port = Port, Username = User, Password = Password, Database = database, Pooling = false }.ConnectionString;
        }

        private static void Execute(string connectionString, string sql)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                new NpgsqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        private static string Setting(string name, string fallback)
        {
            string value = Environment.GetEnvironmentVariable("NOTECADDY_PG_" + name);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }
    }
}
