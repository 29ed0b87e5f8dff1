// Stand-in for OleDb and the Access engine behind it, which can't be had here (Mono's OleDb
// throws NotImplementedException): the members globalclass and sqlBits call, handing the work on
// to SQLite through Mono.Data.Sqlite.
using System;
using System.Data;
using Mono.Data.Sqlite;
using WiFi_TH.Stubs;

namespace System.Data.OleDb
{
    class OleDbConnection : SqliteFileConnection
    {
        private string m_connectionString = "";

        public string ConnectionString
        {
            get { return m_connectionString; }
            set
            {
                m_connectionString = value;
                m_conn.ConnectionString = SqliteFile.ConnectionString(value);
            }
        }
    }

    class OleDbCommand : SqliteFileCommand
    {
        public OleDbCommand(string commandText, OleDbConnection conn)
        {
            m_comm = new SqliteCommand(commandText, conn.m_conn);
        }
    }

    /// <summary>
    /// Fill opens a closed connection and closes it again, as a data adapter does.
    /// </summary>
    class OleDbDataAdapter : IDisposable
    {
        public OleDbCommand SelectCommand;

        public OleDbDataAdapter()
        {
        }

        public OleDbDataAdapter(OleDbCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public OleDbDataAdapter(string selectCommandText, OleDbConnection conn)
        {
            SelectCommand = new OleDbCommand(selectCommandText, conn);
        }

        public int Fill(DataSet dataSet)
        {
            return new SqliteDataAdapter(SelectCommand.m_comm).Fill(dataSet);
        }

        public int Fill(DataTable table)
        {
            return new SqliteDataAdapter(SelectCommand.m_comm).Fill(table);
        }

        public void Dispose()
        {
        }
    }
}
