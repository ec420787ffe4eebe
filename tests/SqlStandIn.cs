// Test fixture: starts the SQL Server stand-in (stubs/SqlServerStandIn) on a free port with the
// project's schema, gives its connection string, and adds rows with parameterized INSERTs.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Tests
{
    public class SqlStandIn : IDisposable
    {
        /// <summary>
        /// The server process, kept so Dispose can end it.
        /// </summary>
        readonly Process process;

        public string ConnectionString { get; }

        public SqlStandIn() : this(null)
        {
        }

        // schema: another schema file; null for db/schema.sql
        protected SqlStandIn(string schema)
        {
            // Walks up from the output folder to the first folder holding the solution file;
            // GetDirectoryName returns null at the filesystem root, which ends the search with an
            // exception.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "EInvoice.slnx")))
            {
                root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("EInvoice.slnx");
            }
            string server = Path.Combine(root, "stubs", "SqlServerStandIn", "bin", "Debug", "net10.0", "SqlServerStandIn.dll");
            schema = schema ?? Path.Combine(root, "db", "schema.sql");
            // Argument 0 asks the server to choose its own port, and the schema path tells it what
            // to create.
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + server + "\" 0 \"" + schema + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // The first output line must announce the address; a closed stream yields an empty
            // string and fails the same check.
            string line = process.StandardOutput.ReadLine() ?? "";
            if (!line.StartsWith("listening on 127.0.0.1:"))
            {
                // Waits up to five seconds for the failed server to exit, then kills it, so no
                // process outlives the throw.
                if (!process.WaitForExit(5000))
                {
                    process.Kill();
                }
                throw new InvalidOperationException("the SQL Server stand-in did not start: " + line);
            }
            ConnectionString = "Data Source=127.0.0.1," + line.Substring(line.LastIndexOf(':') + 1) + ";Initial Catalog=EINVOICE;User ID=sa;Password=x;";
        }

        // Insert("DHOADON", new { DHOADONID = 1m, MAU_SO = "01GTKT0/001" }), or with an IDictionary<string, object>
        public void Insert(string table, object columns)
        {
            // A dictionary is used as given; any other object contributes one column per public
            // property, named after it.
            var values = columns as IDictionary<string, object>
                ?? columns.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(columns, null));
            // Column names go into the SQL text, and each value is bound to a parameter named @
            // plus the column name.
            string sql = "INSERT INTO " + table + " (" + string.Join(", ", values.Keys) + ") VALUES ("
                + string.Join(", ", values.Keys.Select(k => "@" + k)) + ")";
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                foreach (var value in values)
                {
                    // Null becomes DBNull, so the column is inserted as NULL.
                    command.Parameters.AddWithValue("@" + value.Key, value.Value ?? DBNull.Value);
                }
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // Kills a server that is still running, then waits for it to exit before releasing the
            // process handle.
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit();
            process.Dispose();
        }
    }
}
