// Stand-in for the database client (System.Data.SqlClient, System.Data.SqlDbType, ConnectionState): runs the
// caller's own SQL unchanged on the access-control server stand-in's SQLite database (SiteDb) through
// Mono.Data.Sqlite. Column types come from the declared SQL types (smallint -> short, int -> int, bigint -> long,
// datetime -> DateTime, blob -> byte[]). DateTime parameters are sent as 'yyyy-MM-dd HH:mm:ss.fff' text, the form
// the database stores.
using System.Collections.Generic;
using System.Data.Common;
using Mono.Data.Sqlite;
using OnGuardServerStub;

namespace System.Data
{
    public enum SqlDbType
    {
        BigInt = 0,
        DateTime = 4,
        Int = 8
    }

    public enum ConnectionState
    {
        Closed = 0,
        Open = 1
    }
}

namespace System.Data.SqlClient
{
    public class SqlConnectionStringBuilder
    {
        private readonly DbConnectionStringBuilder m_Builder = new DbConnectionStringBuilder();

        public string DataSource { set { m_Builder["Data Source"] = value; } }
        public string InitialCatalog { set { m_Builder["Initial Catalog"] = value; } }
        public string UserID { set { m_Builder["User ID"] = value; } }
        public string Password { get { return Get("Password"); } set { m_Builder["Password"] = value; } }
        public bool IntegratedSecurity { set { m_Builder["Integrated Security"] = value.ToString(); } }
        public bool MultipleActiveResultSets { set { m_Builder["MultipleActiveResultSets"] = value.ToString(); } }
        public string ConnectionString { get { return m_Builder.ConnectionString; } }

        /// <summary>
        /// An unset Password gives null here, while SqlClient's builder gives an empty string.
        /// </summary>
        private string Get(string key)
        {
            object v;
            return m_Builder.TryGetValue(key, out v) ? v as string : null;
        }
    }

    public class SqlConnection
    {
        private readonly string m_ConnectionString;
        internal SqliteConnection m_Db;

        public SqlConnection(string connectionString)
        {
            m_ConnectionString = connectionString;
        }

        public ConnectionState State
        {
            get { return null == m_Db ? ConnectionState.Closed : ConnectionState.Open; }
        }

        // Opens only for this machine's server (optionally machine\instance) and the catalog named like the database file.
        public void Open()
        {
            if (null != m_Db)
            {
                throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            }
            // User ID, Password and Integrated Security are never read, so any credentials, or
            // none, open the database file.
            var b = new DbConnectionStringBuilder { ConnectionString = m_ConnectionString ?? string.Empty };
            object src, cat;
            b.TryGetValue("Data Source", out src);
            b.TryGetValue("Initial Catalog", out cat);
            // Only the part before a backslash is compared with this machine's names, so any
            // instance name is accepted. Server forms that SqlClient takes, such as tcp:host or
            // host,1433, fail here.
            string host = ((src as string) ?? string.Empty).Split('\\')[0].Trim();
            if (!SiteDb.IsThisMachine(host))
            {
                // Both failures throw InvalidOperationException with SqlClient's message text,
                // where SqlClient throws SqlException, so a catch for SqlException does not see
                // them.
                throw new InvalidOperationException(string.Format("A network-related error occurred while establishing a connection to SQL Server. The server '{0}' was not found or was not accessible.", src));
            }
            if (!string.Equals(cat as string, SiteDb.CatalogName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", cat));
            }
            m_Db = SiteDb.Open();
        }

        public void Close()
        {
            if (null != m_Db)
            {
                m_Db.Dispose();
                m_Db = null;
            }
        }
    }

    public class SqlParameter
    {
        public SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; }
        public object Value { get; set; }
    }

    public class SqlParameterCollection
    {
        internal readonly List<SqlParameter> m_List = new List<SqlParameter>();

        public SqlParameter Add(SqlParameter value)
        {
            m_List.Add(value);
            return value;
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            // The declared type is dropped, and the value reaches SQLite as it stands when the
            // command runs, converted only by ToDb.
            return Add(new SqlParameter(parameterName, null));
        }
    }

    public class SqlCommand
    {
        private readonly string m_Text;
        private readonly SqlConnection m_Connection;

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            m_Text = cmdText;
            m_Connection = connection;
            CommandTimeout = 30;
            Parameters = new SqlParameterCollection();
        }

        public int CommandTimeout { get; set; }
        public SqlParameterCollection Parameters { get; private set; }

        public SqlDataReader ExecuteReader()
        {
            if (null == m_Connection || null == m_Connection.m_Db)
            {
                throw new InvalidOperationException("ExecuteReader requires an open and available Connection.");
            }
            SqliteCommand cmd = m_Connection.m_Db.CreateCommand();
            cmd.CommandText = m_Text;
            cmd.CommandTimeout = CommandTimeout;
            foreach (SqlParameter p in Parameters.m_List)
            {
                string name = p.ParameterName.StartsWith("@") ? p.ParameterName : "@" + p.ParameterName;
                cmd.Parameters.Add(new SqliteParameter(name, SiteDb.ToDb(p.Value)));
            }
            return new SqlDataReader(cmd);
        }
    }

    public sealed class SqlDataReader : IDisposable
    {
        private readonly SqliteCommand m_Command;
        private readonly SqliteDataReader m_Reader;

        internal SqlDataReader(SqliteCommand command)
        {
            m_Command = command;
            m_Reader = command.ExecuteReader();
        }

        public int FieldCount
        {
            get { return m_Reader.FieldCount; }
        }

        public object this[int i]
        {
            get { return m_Reader.GetValue(i); }
        }

        // Like SqlClient: an exact-case match first, then the first case-insensitive one.
        public object this[string name]
        {
            get
            {
                int found = -1;
                for (int i = 0; i < m_Reader.FieldCount; i++)
                {
                    string n = m_Reader.GetName(i);
                    if (n == name)
                    {
                        return m_Reader.GetValue(i);
                    }
                    if (found < 0 && string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
                    {
                        found = i;
                    }
                }
                if (found < 0)
                {
                    throw new IndexOutOfRangeException(name);
                }
                return m_Reader.GetValue(found);
            }
        }

        public bool Read()
        {
            return m_Reader.Read();
        }

        public string GetName(int i)
        {
            return m_Reader.GetName(i);
        }

        public void Dispose()
        {
            m_Reader.Dispose();
            m_Command.Dispose();
        }
    }
}
