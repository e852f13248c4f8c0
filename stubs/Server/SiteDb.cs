// Stand-in for the access-control server's store: one SQLite file (ONGUARD_SERVER_DB, default OnGuard.db in the
// current directory) holding the SQL tables and the WMI classes (tables or views over the same rows). A missing
// file is created from the embedded script site.sql with a small sample site.
using System;
using System.Globalization;
using System.IO;
using Mono.Data.Sqlite;

namespace OnGuardServerStub
{
    internal static class SiteDb
    {
        internal const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private static readonly object s_Lock = new object();

        internal static string FilePath
        {
            get
            {
                string s = Environment.GetEnvironmentVariable("ONGUARD_SERVER_DB");
                return Path.GetFullPath(string.IsNullOrWhiteSpace(s) ? "OnGuard.db" : s);
            }
        }

        internal static string CatalogName
        {
            get { return Path.GetFileNameWithoutExtension(FilePath); }
        }

        internal static bool IsThisMachine(string host)
        {
            foreach (string h in new[] { "localhost", ".", "(local)", "127.0.0.1", Environment.MachineName })
            {
                if (string.Equals(h, host, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        internal static SqliteConnection Open(string path = null)
        {
            path = path ?? FilePath;
            lock (s_Lock)
            {
                if (!File.Exists(path))
                {
                    Create(path);
                }
            }
            // Mono.Data.Sqlite sets journal_mode=DELETE on open unless told otherwise; leaving the script's WAL while
            // other connections are open locks the file for the whole busy timeout.
            var c = new SqliteConnection("Data Source=" + path + ";Journal Mode=WAL");
            c.Open();
            return c;
        }

        private static void Create(string path)
        {
            string tmp = path + ".new";
            File.Delete(tmp);
            using (Stream s = typeof(SiteDb).Assembly.GetManifestResourceStream("site.sql"))
            using (var r = new StreamReader(s))
            using (var c = new SqliteConnection("Data Source=" + tmp))
            {
                c.Open();
                using (SqliteCommand cmd = Cmd(c, r.ReadToEnd()))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            File.Move(tmp, path);
        }

        // A command with positional parameters @0, @1, ...
        internal static SqliteCommand Cmd(SqliteConnection c, string sql, params object[] args)
        {
            SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                cmd.Parameters.Add(new SqliteParameter("@" + i, ToDb(args[i])));
            }
            return cmd;
        }

        internal static object ToDb(object v)
        {
            if (null == v)
            {
                return DBNull.Value;
            }
            return v is DateTime ? ((DateTime)v).ToString(DateFormat, CultureInfo.InvariantCulture) : v;
        }
    }
}
