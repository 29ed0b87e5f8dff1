// Stand-in support, not the real engines: the OleDb and SQL Server Compact stand-ins keep their
// databases in SQLite files through Mono.Data.Sqlite. This turns their connection strings into
// SQLite's and holds what their connections and commands share.
using System;
using Mono.Data.Sqlite;

namespace WiFi_TH.Stubs
{
    static class SqliteFile
    {
        /// <summary>
        /// Keeps only Data Source: |DataDirectory| is the program's folder and '\' becomes '/',
        /// since native SQLite does not see MONO_IOMAP. A missing file fails to open, as it does
        /// in the real engines.
        /// </summary>
        public static string ConnectionString(string connectionString)
        {
            string source = "";
            foreach (string part in connectionString.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq).Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                {
                    source = part.Substring(eq + 1).Trim();
                }
            }
            source = source.Replace("|DataDirectory|", System.Windows.Forms.Application.StartupPath).Replace('\\', '/');
            return "Data Source=" + source + ";FailIfMissing=True";
        }
    }

    class SqliteFileConnection : IDisposable
    {
        internal SqliteConnection m_conn = new SqliteConnection();

        public void Open()
        {
            m_conn.Open();
        }

        public void Close()
        {
            m_conn.Close();
        }

        public void Dispose()
        {
            m_conn.Dispose();
        }
    }

    class SqliteFileCommand : IDisposable
    {
        internal SqliteCommand m_comm;

        public SqliteParameterCollection Parameters
        {
            get { return m_comm.Parameters; }
        }

        /// <summary>
        /// Each run is on a copy that is disposed at once, so no statement stays prepared: SQLite
        /// keeps a file open while one does, and the real engines close it on Close.
        /// </summary>
        public object ExecuteScalar()
        {
            using (SqliteCommand comm = (SqliteCommand)m_comm.Clone())
                return comm.ExecuteScalar();
        }

        public void Dispose()
        {
            m_comm.Dispose();
        }
    }
}
