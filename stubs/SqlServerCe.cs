// Stand-in for SQL Server Compact (System.Data.SqlServerCe), a Windows engine that can't be had
// here: the members sqlBits calls, handing the work on to SQLite through Mono.Data.Sqlite.
using System;
using System.Data;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;
using WiFi_TH.Stubs;

namespace System.Data.SqlServerCe
{
    class SqlCeConnection : SqliteFileConnection
    {
        public SqlCeConnection(string connectionString)
        {
            m_conn.ConnectionString = SqliteFile.ConnectionString(connectionString);
        }
    }

    class SqlCeCommand : SqliteFileCommand
    {

        public SqlCeCommand()
        {
            m_comm = new SqliteCommand();
        }

        /// <summary>
        /// SQL Server Compact's "select top (n) ... " becomes SQLite's "select ... limit n".
        /// </summary>
        public SqlCeCommand(string commandText, SqlCeConnection conn)
        {
            Match top = Regex.Match(commandText, @"^\s*select\s+top\s*\(\s*(\d+)\s*\)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (top.Success)
            {
                commandText = "select" + top.Groups[2].Value + " limit " + top.Groups[1].Value;
            }
            m_comm = new SqliteCommand(commandText, conn.m_conn);
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand comm = (SqliteCommand)m_comm.Clone())
                return comm.ExecuteNonQuery();
        }

        public SqlCeDataReader ExecuteReader()
        {
            return new SqlCeDataReader(m_comm.ExecuteReader());
        }
    }

    class SqlCeDataReader : IDisposable
    {
        private SqliteDataReader m_reader;

        public SqlCeDataReader(SqliteDataReader reader)
        {
            m_reader = reader;
        }

        public object this[int i]
        {
            get { return m_reader.GetValue(i); }
        }

        public bool Read()
        {
            return m_reader.Read();
        }

        /// <summary>
        /// Whatever the column holds, such as a date stored as text, is converted here; GetFloat
        /// and GetInt32 below convert the same way. SQL Server Compact's reader does no conversion
        /// and throws InvalidCastException for a column of another type.
        /// </summary>
        public DateTime GetDateTime(int i)
        {
            return Convert.ToDateTime(m_reader.GetValue(i));
        }

        public float GetFloat(int i)
        {
            return Convert.ToSingle(m_reader.GetValue(i));
        }

        public int GetInt32(int i)
        {
            return Convert.ToInt32(m_reader.GetValue(i));
        }

        public void Close()
        {
            m_reader.Close();
        }

        public void Dispose()
        {
            m_reader.Dispose();
        }
    }

    class SqlCeDataAdapter : IDisposable
    {
        private SqliteDataAdapter m_adapter;

        public SqlCeDataAdapter(string selectCommandText, SqlCeConnection conn)
        {
            m_adapter = new SqliteDataAdapter(selectCommandText, conn.m_conn);
        }

        public int Fill(DataTable table)
        {
            return m_adapter.Fill(table);
        }

        public void Dispose()
        {
            m_adapter.Dispose();
        }
    }
}
