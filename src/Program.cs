/*
 * Loads the app settings into globalclass's shared fields and opens the database connection. It
 * then makes sure the export folder exists under Documents and runs the download window over a TCP
 * link to sensorport.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Windows.Forms;

namespace WiFi_TH
{
    static class Program
    {
        /// <summary>
        /// Reads the settings from the program's config file, opens the main database and shows
        /// the download window for the sensor at sensorip:sensorport.
        /// </summary>
        [STAThread]
        static void Main()
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            globalclass.sensorip = settings["sensorip"];
            globalclass.datapath = (settings["datapath"] != "") ? settings["datapath"] : Application.StartupPath;
            globalclass.datacopypath = settings["datacopypath"];
            // A missing tempunit or doingCloud setting gives 0 or false, because Convert maps a
            // null string to those values.
            globalclass.tempunit = Convert.ToInt32(settings["tempunit"]);
            globalclass.doingCloud = Convert.ToBoolean(settings["doingCloud"]);
            globalclass.dbconn.ConnectionString = ConfigurationManager.ConnectionStrings["dbconn"].ConnectionString;
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Config.softwarename));
            // The connection string must be set first. If the database can't be opened, this
            // throws before any window is shown.
            globalclass.dbconn.Open();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new USBDownload2(new WiFiSensorComms(Convert.ToInt32(settings["sensorport"]))));
        }
    }
}
