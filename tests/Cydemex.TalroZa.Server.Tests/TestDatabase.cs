/*
 * Gives each test its own database in a new folder under the temp path. It installs DbCore.sql
 * from the test output folder and then runs the statements passed in. Dispose closes the
 * connection and deletes the folder.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Cydemex.TalroZa.Server.DbCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cydemex.TalroZa.Server.Tests
{
    /// <summary>
    /// A fresh folder as the stand-in server and a database in it, with src/Sql/DbCore.sql
    /// installed batch by batch through ExecSQL.
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        public readonly string Folder;
        public readonly DbCoreConnection Connection;

        public TestDatabase(params string[] tables)
        {
            // A dash-free GUID makes each folder name unique, so no two tests share files.
            Folder = Path.Combine(Path.GetTempPath(), "backend-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Connection = new DbCoreConnection(Folder, "db1", "sa", "");
            string sql = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DbCore.sql"));
            // The script is split on lines that hold only GO, since GO separates batches for tools
            // and is not SQL itself. Pieces that are blank after trimming are skipped.
            foreach (string batch in Regex.Split(sql, @"^\s*GO\s*$", RegexOptions.Multiline))
                if (batch.Trim().Length > 0)
                    Connection.ExecSQL(batch, false);
            foreach (string table in tables)
                Connection.ExecSQL(table, false);
        }

        /// <summary>
        /// Closes the connection first, then deletes the folder and everything in it.
        /// </summary>
        public void Dispose()
        {
            Connection.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
