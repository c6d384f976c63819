using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;

namespace Tordalor.Tests
{
    /// <summary>
    /// The databases live in the current directory: tests that open them run one at a time.
    /// </summary>
    [CollectionDefinition("current directory", DisableParallelization = true)]
    public class CurrentDirectoryCollection
    {
    }

    /// <summary>
    /// A fresh temporary folder made the current directory, and plain SQL on the files in it.
    /// </summary>
    public abstract class DbFolder : IDisposable
    {
        private readonly string _previous = Environment.CurrentDirectory;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "tordalor-" + Guid.NewGuid().ToString("N"));

        protected DbFolder()
        {
            Directory.CreateDirectory(_folder);
            Environment.CurrentDirectory = _folder;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _previous;
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        /// <summary>Runs each statement on the file, values bound as @p0, @p1, ...; returns the last one's rows.</summary>
        protected static List<object[]> Sql(string file, string sql, params object[] values)
        {
            using (var connection = new SQLiteConnection("Data Source=" + file))
            {
                connection.Open();
                using (var cmd = new SQLiteCommand(sql, connection))
                {
                    for (int i = 0; i < values.Length; i++)
                        cmd.Parameters.AddWithValue("@p" + i, values[i]);
                    var rows = new List<object[]>();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                    }
                    return rows;
                }
            }
        }

        protected static long Version(string file)
        {
            return Convert.ToInt64(Sql(file, "SELECT ver FROM version").Single()[0]);
        }

        protected static string[] Columns(string file, string table)
        {
            return Sql(file, "SELECT name FROM pragma_table_info(@p0)", table).Select(row => (string)row[0]).ToArray();
        }
    }
}
