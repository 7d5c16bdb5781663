/*
 * Gives each test an empty database of its own, reachable two ways: the program under test goes
 * through the server, using Address, while the test seeds and checks the same SQLite file directly
 * through Rows. Dispose stops the server once the test is done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;

namespace Captura_Leitor_USB_LM.Tests
{
    // The SQL Server stand-in on a free port of 127.0.0.1, over a new SQLite file with the schema.
    sealed class Database : IDisposable
    {
        /// <summary>
        /// The file is new, so the server constructor creates it and runs schema.sql into it.
        /// </summary>
        readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sqlite");
        public readonly SqlServer.Server Server;

        public Database()
        {
            // Port 0 lets the system pick a free port. Port reads it back, which works because
            // Start has bound the listener.
            Server = new SqlServer.Server(0, file, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
            Server.Start();
        }

        public string Address { get { return "127.0.0.1," + Server.Port; } }

        // Each row of the query, its values joined by '|'.
        public List<string> Rows(string sql)
        {
            var rows = new List<string>();
            // Rows opens its own connection to the file and bypasses the server, so tests also run
            // INSERT and DROP through it and get an empty list back.
            using (var conn = new SqliteConnection("Data Source=" + file))
            using (var cmd = conn.CreateCommand())
            {
                conn.Open();
                cmd.CommandText = sql;
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        // A null value joins as an empty string, so "42|9386|||B1|B2" holds two
                        // nulls.
                        rows.Add(string.Join("|", values));
                    }
            }
            return rows;
        }

        public void Dispose() { Server.Stop(); }
    }
}
