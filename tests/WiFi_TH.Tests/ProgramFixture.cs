using System;
using System.IO;
using System.Windows.Forms;
using Mono.Data.Sqlite;
using WiFi_TH;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WiFi_TH.Tests
{
    /// <summary>
    /// Each test starts with an empty user folder, no sensor files beside the program and a fresh
    /// main database (from the built blank one) holding sensor 1, an EL-WIFI-TH.
    /// </summary>
    public abstract class ProgramFixture
    {
        public const string Mac = "98.8B.AD.01.02.03";
        public const string MacCode = "98-8B-AD-01-02-03";
        protected static readonly string UserPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Config.softwarename);
        protected static readonly string LiveFile = Path.Combine(Application.StartupPath, "Sensor_" + MacCode + ".sdf");
        protected static readonly string DataFile = Path.Combine(Application.StartupPath, "sensor1.wdf");
        protected string MainDb;

        protected ProgramFixture()
        {
            if (Directory.Exists(UserPath))
                Directory.Delete(UserPath, true);
            Directory.CreateDirectory(UserPath);
            foreach (string f in Directory.GetFiles(Application.StartupPath, "*ensor*"))
            {
                if (!Path.GetFileName(f).StartsWith("bl") && !f.EndsWith(".exe") && !f.EndsWith(".pdb") && !f.EndsWith(".config"))
                    File.Delete(f);
            }
            foreach (int id in new System.Collections.Generic.List<int>(sqlBits.sqlconns.Keys))
                sqlBits.closeConnection(id);
            globalclass.useSQL = true;
            globalclass.datacopypath = "";

            globalclass.dbconn.Close();
            MainDb = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".mdb");
            File.Copy(Path.Combine(Application.StartupPath, "WiFi_TH.mdb"), MainDb);
            globalclass.dbconn.ConnectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + MainDb;
            globalclass.dbconn.Open();
            Sql(MainDb, "INSERT INTO sensors (sensorid, sensorname, tempunit, tempmaxalarm, tempminalarm, humidmaxalarm, humidminalarm, tempmax, tempmin, humidmax, humidmin, sensortype, sampleperiod, audit, macaddress) VALUES (1, 'Lab', 1, 1, 1, 1, 1, 30, 10, 80, 20, 'EL-WIFI-TH', 60, 0, @p0)", Mac);
        }

        /// <summary>
        /// Runs one statement on a SQLite file, values as @p0, @p1, ...; returns the first column
        /// of the first row.
        /// </summary>
        protected static object Sql(string file, string sql, params object[] values)
        {
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + file))
            {
                conn.Open();
                using (SqliteCommand comm = new SqliteCommand(sql, conn))
                {
                    for (int i = 0; i < values.Length; i++)
                        comm.Parameters.AddWithValue("@p" + i, values[i]);
                    return comm.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// The names of the files in the user folder, in ordinal order.
        /// </summary>
        protected static string[] UserFiles()
        {
            string[] names = Array.ConvertAll(Directory.GetFiles(UserPath), f => Path.GetFileName(f));
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }

        /// <summary>
        /// Whether this process still holds the file open, from the links in /proc/self/fd.
        /// </summary>
        protected static bool IsOpen(string file)
        {
            return Array.Exists(Directory.GetFileSystemEntries("/proc/self/fd"), fd => Mono.Unix.UnixPath.TryReadLink(fd) == file);
        }
    }
}
