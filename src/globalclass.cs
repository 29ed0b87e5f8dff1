/*
 * Keeps the program's shared settings and runtime state in static members, and implements the file
 * work on a sensor's reading log: exporting it to CSV, clearing it, archiving old exports and
 * rebuilding it from a sample number. A log lives in the startup folder as sensorN.wdf, with a
 * header line followed by comma-separated readings, or, when useSQL is set, as Sensor_<mac>.sdf
 * handled through sqlBits. createCSV reads sensor settings through dbconn and writes a copy and a
 * CSV into a folder named after Config.softwarename in the user's Personal folder. When asked, it
 * then chains deleteData, archiveIt and createData. rebuildFile runs deleteData and createData in
 * turn, then writes back the readings below a given sample number. dbconn must have its connection
 * string set before any of these run, and no member takes a lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Data;
using System.Threading;
using System.Data.OleDb;
using System.Net;
using System.Windows.Forms;
using System.Drawing;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;


namespace WiFi_TH
{
    class globalclass
    {
        /// <summary>
        /// Single-bit masks for testing or setting flags with &amp; and |: BITn equals 2 to the
        /// power n, from BIT0 = 1 up to BIT20 = 1048576.
        /// </summary>
        public const uint BIT0 = 1;
        public const uint BIT1 = 2;
        public const uint BIT2 = 4;
        public const uint BIT3 = 8;
        public const uint BIT4 = 16;
        public const uint BIT5 = 32;
        public const uint BIT6 = 64;
        public const uint BIT7 = 128;

        public const uint BIT8 = 256;
        public const uint BIT9 = 512;
        public const uint BIT10 = 1024;
        public const uint BIT11 = 2048;
        public const uint BIT12 = 4096;
        public const uint BIT13 = 8192;
        public const uint BIT14 = 16384;
        public const uint BIT15 = 32768;

        public const uint BIT16 = 65536;
        public const uint BIT17 = 131072;
        public const uint BIT18 = 262144;
        public const uint BIT19 = 524288;
        public const uint BIT20 = 1048576;

        /// <summary>
        /// Backing fields for the static properties below. One copy of each exists for the whole
        /// process, so every form or thread reading globalclass sees the last value written, and
        /// nothing here synchronizes access. Strings start as null, numbers as 0 and flags as false
        /// until set.
        /// </summary>
        private static int m_bwidth;
        private static int m_tbar;
        private static string m_checknum;
        private static bool m_comingback;
        private static int m_delsensorid;
        private static bool m_indates;
        private static bool m_newsession;
        private static string m_temppath;
        private static string m_password;
        private static string m_rementusername;
        private static string m_rementauthentication;
        private static string m_extranet;
        private static string m_sensortype;
        private static string m_commport;
        private static string m_ssid;
        private static string m_channel;
        private static string m_security;
        private static string m_hostip;
        private static string m_realhostip;
        private static string m_sensorip;
        private static string m_subnet;
        private static string m_sensorname;
        private static int m_sampleperiod;
        private static int m_nosamples;
        private static int m_probetype;
        private static int m_probetype2;
        private static int m_noprobes;
        private static int m_noprobes2;
        private static double m_tempmax;
        private static double m_tempmin;
        private static double m_tempmax2;
        private static double m_tempmin2;
        private static float m_humidmax;
        private static float m_humidmin;
        private static int m_tempmaxalarm;
        private static int m_tempminalarm;
        private static int m_tempminalarm2;
        private static int m_tempmaxalarm2;
        private static int m_humidmaxalarm;
        private static int m_humidminalarm;
        private static int m_humidalarmhold;
        private static int m_tempalarmhold;
        private static int m_tempalarmhold2;
        private static int m_tempunit;
        private static string m_datapath;
        private static int m_selnet;
        private static string m_tempback;
        private static string m_humidback;
        private static string m_macaddress;
        private static string m_testmacaddress;
        private static string m_sensorlistvals;
        private static string m_sensorview;
        /// <summary>
        /// Public array with no property wrapper; it stays null until assigned.
        /// </summary>
        public static string[] networksfound;
        private static string m_sensormac;
        private static string m_sensorfv;
        private static string m_gainspanfv;
        private static string m_fullsensorfv;
        private static string m_minsensorfv;
        private static bool m_restartlisten;
        private static string m_datacopypath;
        private static int m_alarmdelay;
        private static int m_alarmdelay2;
        private static byte m_audit;
        private static bool m_doingCloud;
        private static double m_tempmin_label;
        private static double m_tempmax_label;
        private static double m_tempmin2_label;
        private static double m_tempmax2_label;
        private static int m_alertvol;
        private static string m_alertsound;
        private static int m_alertmute;
        private static int m_alertsnooze;
        private static string m_attachedsensors;
        private static byte m_cloudErrorType;
        private static string m_cloudUrl;
        private static string m_listenerUrl;
        private static int m_listenerPort;
        private static int m_clouduserid;
        private static int m_cloudaccountid;
        private static string m_cloudaccountname;
        private static string m_cloudusersname;
        private static string m_staticipaddr;
        private static string m_staticsubnet;
        private static string m_staticgateway;
        private static string m_lockapmac;
        private static string m_entusername;
        private static string m_entpassword;
        private static string m_entauthentication;
        private static string m_networkadaptor;
        private static int m_localclouduserid;
        private static int m_cloudaccounttypeid;
        private static string m_channel1name;
        private static string m_channel2name;
        private static string m_origchannel1name;
        private static string m_origchannel2name;
        private static string m_sensorDebug;
        
        /// <summary>
        /// Each property from here on only returns or stores its m_ field, with no checks, so any
        /// value, null included, is kept and read back unchanged.
        /// </summary>
        public static int bwidth
        {
            get { return (m_bwidth); }
            set { m_bwidth = value; }
        }

        public static int tbar
        {
            get { return (m_tbar); }
            set { m_tbar = value; }
        }

        public static string checknum
        {
            get { return (m_checknum); }
            set { m_checknum = value; }
        }

        public static bool comingBack
        {
            get { return (m_comingback); }
            set { m_comingback = value; }
        }

        public static int delsensorid
        {
            get { return (m_delsensorid); }
            set { m_delsensorid = value; }
        }

        public static bool inDates
        {
            get { return (m_indates); }
            set { m_indates = value; }
        }

        public static bool newsession
        {
            get { return (m_newsession); }
            set { m_newsession = value; }
        }

        /// <summary>
        /// Unlike the other getters, this one starts non-null, because m_openforms is created by
        /// its field initializer further down. Setting it replaces the shared list for every
        /// reader.
        /// </summary>
        public static List<String> openforms
        {
            get { return (m_openforms); }
            set { m_openforms = value; }
        }

        public static string temppath
        {
            get { return (m_temppath); }
            set { m_temppath = value; }
        }

        public static string password
        {
            get { return (m_password); }
            set { m_password = value; }
        }

        public static string rementusername
        {
            get { return (m_rementusername); }
            set { m_rementusername = value; }
        }

        public static string rementauthentication
        {
            get { return (m_rementauthentication); }
            set { m_rementauthentication = value; }
        }

        public static string extranet
        {
            get { return (m_extranet); }
            set { m_extranet = value; }
        }

        public static string sensortype
        {
            get { return (m_sensortype); }
            set { m_sensortype = value; }
        }

        public static string commport
        {
            get { return (m_commport); }
            set { m_commport = value; }
        }

        public static string ssid
        {
            get { return (m_ssid); }
            set { m_ssid = value; }
        }

        public static string channel
        {
            get { return (m_channel); }
            set { m_channel = value; }
        }

        public static string security
        {
            get { return (m_security); }
            set { m_security = value; }
        }

        public static string hostip
        {
            get { return (m_hostip); }
            set { m_hostip = value; }
        }

        public static string realhostip
        {
            get { return (m_realhostip); }
            set { m_realhostip = value; }
        }

        public static string sensorip
        {
            get { return (m_sensorip); }
            set { m_sensorip = value; }
        }

        public static string subnet
        {
            get { return (m_subnet); }
            set { m_subnet = value; }
        }

        public static string sensorname
        {
            get { return (m_sensorname); }
            set { m_sensorname = value; }
        }

        public static int sampleperiod
        {
            get { return (m_sampleperiod); }
            set { m_sampleperiod = value; }
        }

        public static int nosamples
        {
            get { return (m_nosamples); }
            set { m_nosamples = value; }
        }

        public static int probetype
        {
            get { return (m_probetype); }
            set { m_probetype = value; }
        }

        public static int probetype2
        {
            get { return (m_probetype2); }
            set { m_probetype2 = value; }
        }

        public static int noprobes
        {
            get { return (m_noprobes); }
            set { m_noprobes = value; }
        }

        public static int noprobes2
        {
            get { return (m_noprobes2); }
            set { m_noprobes2 = value; }
        }

        public static double tempmax
        {
            get { return (m_tempmax); }
            set { m_tempmax = value; }
        }

        public static double tempmin
        {
            get { return (m_tempmin); }
            set { m_tempmin = value; }
        }

        public static double tempmax2
        {
            get { return (m_tempmax2); }
            set { m_tempmax2 = value; }
        }

        public static double tempmin2
        {
            get { return (m_tempmin2); }
            set { m_tempmin2 = value; }
        }

        public static float humidmax
        {
            get { return (m_humidmax); }
            set { m_humidmax = value; }
        }

        public static float humidmin
        {
            get { return (m_humidmin); }
            set { m_humidmin = value; }
        }

        public static int tempmaxalarm
        {
            get { return (m_tempmaxalarm); }
            set { m_tempmaxalarm = value; }
        }

        public static int tempminalarm
        {
            get { return (m_tempminalarm); }
            set { m_tempminalarm = value; }
        }

        public static int tempminalarm2
        {
            get { return (m_tempminalarm2); }
            set { m_tempminalarm2 = value; }
        }

        public static int tempmaxalarm2
        {
            get { return (m_tempmaxalarm2); }
            set { m_tempmaxalarm2 = value; }
        }

        public static int humidmaxalarm
        {
            get { return (m_humidmaxalarm); }
            set { m_humidmaxalarm = value; }
        }

        public static int humidminalarm
        {
            get { return (m_humidminalarm); }
            set { m_humidminalarm = value; }
        }

        public static int humidalarmhold
        {
            get { return (m_humidalarmhold); }
            set { m_humidalarmhold = value; }
        }

        public static int tempalarmhold
        {
            get { return (m_tempalarmhold); }
            set { m_tempalarmhold = value; }
        }

        public static int tempalarmhold2
        {
            get { return (m_tempalarmhold2); }
            set { m_tempalarmhold2 = value; }
        }

        public static int tempunit
        {
            get { return (m_tempunit); }
            set { m_tempunit = value; }
        }

        public static string datapath
        {
            get { return (m_datapath); }
            set { m_datapath = value; }
        }

        public static int selnet
        {
            get { return (m_selnet); }
            set { m_selnet = value; }
        }

        public static string tempback
        {
            get { return (m_tempback); }
            set { m_tempback = value; }
        }

        public static string humidback
        {
            get { return (m_humidback); }
            set { m_humidback = value; }
        }

        public static string macaddress
        {
            get { return (m_macaddress); }
            set { m_macaddress = value; }
        }

        public static string testmacaddress
        {
            get { return (m_testmacaddress); }
            set { m_testmacaddress = value; }
        }

        public static string sensorlistvals
        {
            get { return (m_sensorlistvals); }
            set { m_sensorlistvals = value; }
        }

        public static string sensorview
        {
            get { return (m_sensorview); }
            set { m_sensorview = value; }
        }

        public static string sensormac
        {
            get { return (m_sensormac); }
            set { m_sensormac = value; }
        }

        public static string sensorfv
        {
            get { return (m_sensorfv); }
            set { m_sensorfv = value; }
        }

        /// <summary>
        /// checkEnterprise parses this value, so it is expected as three dot-separated whole
        /// numbers.
        /// </summary>
        public static string gainspanfv
        {
            get { return (m_gainspanfv); }
            set { m_gainspanfv = value; }
        }

        public static string fullsensorfv
        {
            get { return (m_fullsensorfv); }
            set { m_fullsensorfv = value; }
        }

        public static string minsensorfv
        {
            get { return (m_minsensorfv); }
            set { m_minsensorfv = value; }
        }

        public static bool restartlisten
        {
            get { return (m_restartlisten); }
            set { m_restartlisten = value; }
        }

        /// <summary>
        /// archiveIt only archives the copies in this folder when the value is not the empty
        /// string.
        /// </summary>
        public static string datacopypath
        {
            get { return (m_datacopypath); }
            set { m_datacopypath = value; }
        }

        public static int alarmdelay
        {
            get { return (m_alarmdelay); }
            set { m_alarmdelay = value; }
        }

        public static int alarmdelay2
        {
            get { return (m_alarmdelay2); }
            set { m_alarmdelay2 = value; }
        }

        public static byte audit
        {
            get { return (m_audit); }
            set { m_audit = value; }
        }

        public static bool doingCloud
        {
            get { return (m_doingCloud); }
            set { m_doingCloud = value; }
        }

        public static double tempmin_label
        {
            get { return (m_tempmin_label); }
            set { m_tempmin_label = value; }
        }

        public static double tempmax_label
        {
            get { return (m_tempmax_label); }
            set { m_tempmax_label = value; }
        }

        public static double tempmin2_label
        {
            get { return (m_tempmin2_label); }
            set { m_tempmin2_label = value; }
        }

        public static double tempmax2_label
        {
            get { return (m_tempmax2_label); }
            set { m_tempmax2_label = value; }
        }

        /// <summary>
        /// Plain public fields, read and written directly rather than through a property like the
        /// values around them; both start false.
        /// </summary>
        public static bool visualalert = false;
        public static bool audioalert = false;

        public static int alertvol
        {
            get { return (m_alertvol); }
            set { m_alertvol = value; }
        }

        public static string alertsound
        {
            get { return (m_alertsound); }
            set { m_alertsound = value; }
        }

        public static int alertmute
        {
            get { return (m_alertmute); }
            set { m_alertmute = value; }
        }

        public static int alertsnooze
        {
            get { return (m_alertsnooze); }
            set { m_alertsnooze = value; }
        }

        /// <summary>
        /// Chooses the storage path in deleteData, archiveIt and archiveToFolder. True works on
        /// Sensor_&lt;mac&gt;.sdf files through sqlBits, and false works on sensorN.wdf text logs.
        /// It starts true.
        /// </summary>
        public static bool useSQL = true;
        public static string attachedsensors
        {
            get { return (m_attachedsensors); }
            set { m_attachedsensors = value; }
        }

        public static bool isFrench = false;
        /// <summary>
        /// When true, deleteData and createData also show failure messages in a message box,
        /// besides recording them in sensorDebug.
        /// </summary>
        public static bool showDebug = false;
        public static byte cloudErrorType
        {
            get { return (m_cloudErrorType); }
            set { m_cloudErrorType = value; }
        }

        public static string cloudUrl
        {
            get { return (m_cloudUrl); }
            set { m_cloudUrl = value; }
        }

        public static string listenerUrl
        {
            get { return (m_listenerUrl); }
            set { m_listenerUrl = value; }
        }

        public static int listenerPort
        {
            get { return (m_listenerPort); }
            set { m_listenerPort = value; }
        }

        public static int clouduserid
        {
            get { return (m_clouduserid); }
            set { m_clouduserid = value; }
        }

        public static int cloudaccountid
        {
            get { return (m_cloudaccountid); }
            set { m_cloudaccountid = value; }
        }

        public static string cloudaccountname
        {
            get { return (m_cloudaccountname); }
            set { m_cloudaccountname = value; }
        }

        public static string cloudusersname
        {
            get { return (m_cloudusersname); }
            set { m_cloudusersname = value; }
        }

        /// <summary>
        /// Both connections start without a connection string. Every query in this class goes
        /// through dbconn. ExecuteScalar needs it already open, while OleDbDataAdapter.Fill opens
        /// and closes it on its own when it is closed.
        /// </summary>
        public static OleDbConnection dbconn = new OleDbConnection();
        public static OleDbConnection lanconn = new OleDbConnection();
        /// <summary>
        /// Fixed 500-slot tables indexed by sensor id, so only ids 0 to 499 fit. sensordataconnect
        /// stores an append writer in senconns, and an id outside that range makes it return false.
        /// </summary>
        public static OleDbConnection[] dbconns = new OleDbConnection[500];
        public static TextWriter[] senconns = new TextWriter[500];
        /// <summary>
        /// Initialized when the class is first used, which is why the openforms getter returns a
        /// list unless null has been assigned.
        /// </summary>
        private static List<string> m_openforms = new List<string>();
        public static bool listenclose = false;
        /// <summary>
        /// createData sets recreateData to true after it puts a fresh log in place; nothing in this
        /// class clears it.
        /// </summary>
        public static bool recreateData = false;
        public static int threadcount = 0;
        public static string staticipaddr
        {
            get { return (m_staticipaddr); }
            set { m_staticipaddr = value; }
        }

        public static string staticsubnet
        {
            get { return (m_staticsubnet); }
            set { m_staticsubnet = value; }
        }

        public static string staticgateway
        {
            get { return (m_staticgateway); }
            set { m_staticgateway = value; }
        }

        public static string lockapmac
        {
            get { return (m_lockapmac); }
            set { m_lockapmac = value; }
        }

        public static string entusername
        {
            get { return (m_entusername); }
            set { m_entusername = value; }
        }

        public static string entpassword
        {
            get { return (m_entpassword); }
            set { m_entpassword = value; }
        }

        public static string entauthentication
        {
            get { return (m_entauthentication); }
            set { m_entauthentication = value; }
        }

        public static string networkadaptor
        {
            get { return (m_networkadaptor); }
            set { m_networkadaptor = value; }
        }

        public static bool pcSensor = false;
        public static int localclouduserid
        {
            get { return (m_localclouduserid); }
            set { m_localclouduserid = value; }
        }

        public static int cloudaccounttypeid
        {
            get { return (m_cloudaccounttypeid); }
            set { m_cloudaccounttypeid = value; }
        }

        public static string channel1name
        {
            get { return (m_channel1name); }
            set { m_channel1name = value; }
        }

        public static string channel2name
        {
            get { return (m_channel2name); }
            set { m_channel2name = value; }
        }

        public static string origchannel1name
        {
            get { return (m_origchannel1name); }
            set { m_origchannel1name = value; }
        }

        public static string origchannel2name
        {
            get { return (m_origchannel2name); }
            set { m_origchannel2name = value; }
        }

        /// <summary>
        /// createCSV resets this to empty on entry. createCSV and deleteData append error messages
        /// to it, each on a new line, while createData replaces it with its own message.
        /// </summary>
        public static string sensorDebug
        {
            get { return (m_sensorDebug); }
            set { m_sensorDebug = value; }
        }

        /// <summary>
        /// Parses gainspanfv as major.minor.patch. Major 2 gives true from 2.3.12 upward (2.3.12
        /// and 2.4.0 pass, 2.3.11 fails). Major 5 gives true when minor is at least 2, or minor is
        /// at least 1 with patch at least 2 (5.1.2 and 5.2.0 pass, 5.1.1 and 5.0.9 fail). Any other
        /// major gives false. A part that is not a whole number makes Convert.ToInt32 throw a
        /// FormatException, and a null gainspanfv throws before splitting.
        /// </summary>
        public static bool checkEnterprise()
        {
            string[] fvparts = gainspanfv.Split('.');
            bool isEnterprise = false;
            if (fvparts.Length == 3)
            {
                if (Convert.ToInt32(fvparts[0]) == 2)
                {
                    if (Convert.ToInt32(fvparts[1]) > 3)
                    {
                        isEnterprise = true;
                    }
                    else if (Convert.ToInt32(fvparts[1]) == 3 && Convert.ToInt32(fvparts[2]) >= 12)
                    {
                        isEnterprise = true;
                    }
                }
                else if (Convert.ToInt32(fvparts[0]) == 5)
                {
                    if ((Convert.ToInt32(fvparts[1]) >= 1 && Convert.ToInt32(fvparts[2]) >= 2) || Convert.ToInt32(fvparts[1]) >= 2)
                    {
                        isEnterprise = true;
                    }
                    
                }
            }

            return isEnterprise;
        }

        /// <summary>
        /// Exports sensorN.wdf from the startup folder into the user folder as a raw copy and a
        /// CSV, then optionally clears the log. isCurrent gives both files a _current suffix.
        /// clearIt runs deleteData, then archiveIt (only if archive is set and the delete
        /// succeeded), then createData, and returns createData's result. Returns false only when
        /// the log cannot be read or, with clearIt, when createData fails; a skipped export still
        /// returns true. The CSV combines the readings' own values with database settings: unit,
        /// alarm limits, channel names and the audit flag.
        /// </summary>
        public static bool createCSV(int sensorid, bool isCurrent, bool clearIt, bool archive, bool check0 = false)
        {
            string filename = "";
            // Exports go to <Personal>\<Config.softwarename>. This method does not create that
            // folder, and the directory listing and writers below throw if it is missing.
            string currentPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string userPath = Path.Combine(currentPath, Config.softwarename);
            sensorDebug = "";
            DateTime startdatetime = DateTime.Now;
            DateTime enddatetime = DateTime.Now;
            string timestr;
            DataSet sensorData = new DataSet();
            // Looks in oldsensors first for the name and unit. Values left empty here are filled
            // from the sensors row below, so a value found in oldsensors takes precedence.
            OleDbCommand sensornameq = new OleDbCommand("SELECT sensorname, tempunit from oldsensors where sensorid = " + sensorid.ToString(), dbconn);
            OleDbDataAdapter oda = new OleDbDataAdapter();
            oda.SelectCommand = sensornameq;
            oda.Fill(sensorData);
            oda.Dispose();
            sensornameq.Dispose();
            string currsensorname = "";
            string currtempunit = "";
            DataRow oldrow;
            if (sensorData.Tables[0].Rows.Count > 0)
            {
                oldrow = sensorData.Tables[0].Rows[0];
                if (oldrow[0] != DBNull.Value)
                {
                    currsensorname = oldrow[0].ToString();
                }
                if (oldrow[1] != DBNull.Value)
                {
                    currtempunit = oldrow[1].ToString();
                }
            }
            sensorData.Dispose();
            sensorData = new DataSet();
            // The label columns and macaddress are read by name below; the other columns are read
            // by their position in this select list, so reordering the list changes which values
            // are used.
            sensornameq = new OleDbCommand("SELECT sensorname,tempunit,tempmaxalarm,tempminalarm,humidmaxalarm,humidminalarm,tempmax,tempmin,humidmax,humidmin,sensortype,maxreaddate,sampleperiod,audit, tempmin_label, tempmax_label, humidmin_label, humidmax_label,ch1name,ch2name,macaddress from sensors where sensorid = " + sensorid.ToString(), dbconn);
            oda = new OleDbDataAdapter();
            oda.SelectCommand = sensornameq;
            oda.Fill(sensorData);
            bool couldnotconvert = false;
            // Rows[0] is taken without a count check, so a sensorid with no sensors row throws
            // here and the exception reaches the caller.
            DataRow dsr = sensorData.Tables[0].Rows[0];
            if (currsensorname == "")
            {
                currsensorname = dsr[0].ToString();
            }

            if (currtempunit == "")
            {
                currtempunit = dsr[1].ToString();
            }

            // The MAC from the sensors row is appended to the display name, with dots turned into
            // colons, unless the name already contains the literal tested here.
            if (!currsensorname.Contains("98:8B:AD"))
            {
                currsensorname += " " + dsr["macaddress"].ToString().Replace('.', ':');
            }
            
            string tempmaxalarm = dsr[2].ToString();
            string tempminalarm = dsr[3].ToString();
            string humidmaxalarm = dsr[4].ToString();
            string humidminalarm = dsr[5].ToString();
            // Each limit prefers its *_label column and falls back to the raw column, setting
            // couldnotconvert. When that flag is set and the unit is not "1", the header code
            // passes the limits through ctof, so raw values are treated as Celsius while label
            // values are written as stored.
            string tempmax = "";
            if (dsr["tempmax_label"] != DBNull.Value)
            {
                tempmax = dsr["tempmax_label"].ToString();
            }
            else
            {
                couldnotconvert = true;
                tempmax = dsr[6].ToString();
            }

            string tempmin = "";
            if (dsr["tempmin_label"] != DBNull.Value)
            {
                tempmin = dsr["tempmin_label"].ToString();
            }
            else
            {
                couldnotconvert = true;
                tempmin = dsr[7].ToString();
            }

            string humidmax = "";
            if (dsr["humidmax_label"] != DBNull.Value)
            {
                humidmax = dsr["humidmax_label"].ToString();
            }
            else
            {
                couldnotconvert = true;
                humidmax = dsr[8].ToString();
            }

            string humidmin = "";
            if (dsr["humidmin_label"] != DBNull.Value)
            {
                humidmin = dsr["humidmin_label"].ToString();
            }
            else
            {
                couldnotconvert = true;
                humidmin = dsr[9].ToString();
            }
            // Lower-cased so the comparisons with the lower-case type names below match whatever
            // case the database holds.
            string sensortype = dsr[10].ToString().ToLower();

            oda.Dispose();
            sensornameq.Dispose();
            sensorData.Dispose();
            string filetext = "";
            string body = "";
            // The first line of the log is kept as its header and the rest as the body. A missing
            // or locked log records the reason in sensorDebug and returns false before any file is
            // written or cleared.
            try
            {
                TextReader trr = new StreamReader(System.Windows.Forms.Application.StartupPath + "\\sensor" + sensorid.ToString() + ".wdf");
                filetext = trr.ReadLine();
                body = trr.ReadToEnd();
                trr.Close();
                trr.Dispose();
            }
            catch (Exception tryerr)
            {
                sensorDebug += System.Environment.NewLine + tryerr.Message;
                return false;
            }

            // filetext becomes the header plus the body again. It is written unchanged as the .wdf
            // copy, while only body is parsed.
            filetext += System.Environment.NewLine + body;
            // Lines are split on '\n' and each keeps any '\r'; later code turns that '\r' into a
            // space before splitting fields on commas.
            string[] readings = body.Split('\n');

            if (check0 && readings.Length > 1)
            {
                // With check0, the export is skipped when field 3 of the last reading is "0". As
                // for the end date below, the body ends in a newline, so the last reading is the
                // element before the empty one after the split. rebuildFile compares this same
                // field with samplestartno. Clearing still happens if it was requested.
                string[] lastrow = readings[readings.Length-2].Replace('\r',' ').Split(',');
                if (lastrow[3] == "0")
                {
                    goto backfromcheckzero;
                }
            }

            // An empty first field, as with an empty body, skips the export and goes straight to
            // the clearing step. Otherwise the start time is built by hand from "year-month-day
            // hour:minute:second". This part is not in a try, so a malformed first timestamp
            // throws to the caller.
            string[] firstrow = readings[0].Replace('\r', ' ').Split(',');
            if (firstrow[0] != "")
            {
                string[] startdatetemp = firstrow[0].Split(' ');
                string[] dp = startdatetemp[0].Split('-');
                string[] tp = startdatetemp[1].Split(':');
                startdatetime = new DateTime(Convert.ToInt32(dp[0]), Convert.ToInt32(dp[1]), Convert.ToInt32(dp[2]), Convert.ToInt32(tp[0]), Convert.ToInt32(tp[1]), Convert.ToInt32(tp[2]));
                // The last reading is the second-to-last element because the body ends in a
                // newline. If the end time cannot be parsed, or the body is one line with no
                // trailing newline, the export is skipped and only clearing still runs.
                try
                {
                    string[] lastrow = readings[readings.Length - 2].Replace('\r', ' ').Split(',');
                    string[] enddatetemp = lastrow[0].Split(' ');
                    dp = enddatetemp[0].Split('-');
                    tp = enddatetemp[1].Split(':');
                    enddatetime = new DateTime(Convert.ToInt32(dp[0]), Convert.ToInt32(dp[1]), Convert.ToInt32(dp[2]), Convert.ToInt32(tp[0]), Convert.ToInt32(tp[1]), Convert.ToInt32(tp[2]));
                }
                catch
                {
                    goto backfromcheckzero;
                }
                string filetoopen = "";

                if (isCurrent)
                {
                    //get rid of any old current ones first
                    string[] filelist = Directory.GetFiles(userPath, "*.txt", SearchOption.TopDirectoryOnly);
                    foreach (string filefound in filelist)
                    {
                        // Matches on a substring of the lower-cased path and deletes each earlier
                        // "_current" export of this sensor; the "_" after the id keeps sensor 10's
                        // out of sensor 1's. A file that cannot be deleted is left in place.
                        if (filefound.ToLower().Contains("sensor" + sensorid.ToString() + "_"))
                        {
                            if (filefound.ToLower().Contains("current"))
                            {
                                try
                                {
                                    File.Delete(filefound);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }

                    // File names carry unpadded day_month_year_hour_minute_second stamps for the
                    // first and last reading, start then end, so a time of 9:05:07 contributes
                    // _9_5_7. The CSV is named sensorN_... and the raw copy sensordataN_..., both
                    // ending in _current before the extension here.
                    filename = userPath + "\\sensor" + sensorid.ToString() + "_" + startdatetime.Day.ToString() + "_" + startdatetime.Month.ToString() + "_" + startdatetime.Year.ToString() + "_" + startdatetime.Hour.ToString() + "_" + startdatetime.Minute.ToString() + "_" + startdatetime.Second.ToString() + "_" + enddatetime.Day.ToString() + "_" + enddatetime.Month.ToString() + "_" + enddatetime.Year.ToString() + "_" + enddatetime.Hour.ToString() + "_" + enddatetime.Minute.ToString() + "_" + enddatetime.Second.ToString() + "_current.txt";
                    filetoopen = userPath + "\\sensordata" + sensorid.ToString() + "_" + startdatetime.Day.ToString() + "_" + startdatetime.Month.ToString() + "_" + startdatetime.Year.ToString() + "_" + startdatetime.Hour.ToString() + "_" + startdatetime.Minute.ToString() + "_" + startdatetime.Second.ToString() + "_" + enddatetime.Day.ToString() + "_" + enddatetime.Month.ToString() + "_" + enddatetime.Year.ToString() + "_" + enddatetime.Hour.ToString() + "_" + enddatetime.Minute.ToString() + "_" + enddatetime.Second.ToString() + "_current.wdf";
                }
                else
                {
                    // Same names without _current. Both writers open with append set to false, so
                    // an existing file of the same name is overwritten.
                    filename = userPath + "\\sensor" + sensorid.ToString() + "_" + startdatetime.Day.ToString() + "_" + startdatetime.Month.ToString() + "_" + startdatetime.Year.ToString() + "_" + startdatetime.Hour.ToString() + "_" + startdatetime.Minute.ToString() + "_" + startdatetime.Second.ToString() + "_" + enddatetime.Day.ToString() + "_" + enddatetime.Month.ToString() + "_" + enddatetime.Year.ToString() + "_" + enddatetime.Hour.ToString() + "_" + enddatetime.Minute.ToString() + "_" + enddatetime.Second.ToString() + ".txt";
                    filetoopen = userPath + "\\sensordata" + sensorid.ToString() + "_" + startdatetime.Day.ToString() + "_" + startdatetime.Month.ToString() + "_" + startdatetime.Year.ToString() + "_" + startdatetime.Hour.ToString() + "_" + startdatetime.Minute.ToString() + "_" + startdatetime.Second.ToString() + "_" + enddatetime.Day.ToString() + "_" + enddatetime.Month.ToString() + "_" + enddatetime.Year.ToString() + "_" + enddatetime.Hour.ToString() + "_" + enddatetime.Minute.ToString() + "_" + enddatetime.Second.ToString() + ".wdf";
                }

                // Encoding.Default is the system's ANSI code page, so how the degree signs in the
                // headers and any non-ASCII names are stored depends on the machine's locale
                // settings.
                TextWriter tw = new StreamWriter(filetoopen, false, Encoding.Default);
                tw.Write(filetext);
                tw.Close();
                tw.Dispose();

                TextWriter tw2 = new StreamWriter(filename, false, Encoding.Default);
                // Header row: the sensor name sits above the row-number column, then comes Time,
                // then one heading per value column. Headings are chosen from the first reading
                // and the settings, while the row loop adds values through matching tests. A
                // change to one side needs the same change on the other, or the columns shift.
                string rec1 = currsensorname + ",Time,";
                string[] dataparts = null;
                // firstrow[0] was non-empty, so readings[0] is non-empty here and dataparts is
                // set.
                if (readings[0] != "")
                {
                    dataparts = readings[0].Replace('\r', ' ').Split(',');
                }
                // A first reading with an empty field 1 leaves out the temperature heading and its
                // alarm headings.
                if (dataparts[1] != "")
                {
                    // currtempunit "1" gives Celsius headings; any other value, empty included,
                    // gives Fahrenheit headings and Fahrenheit conversion of values in the rows.
                    if (currtempunit == "1")
                    {
                        if (dsr["ch1name"] != DBNull.Value)
                        {
                            if (dsr["ch1name"].ToString().Trim() != "")
                            {
                                rec1 += dsr["ch1name"].ToString().Trim() +  " (°C),";
                            }
                            else
                            {
                                rec1 += "Temperature (°C),";
                            }
                        }
                        else
                        {
                            rec1 += "Temperature (°C),";
                        }
                        
                    }
                    else
                    {
                        if (dsr["ch1name"] != DBNull.Value)
                        {
                            if (dsr["ch1name"].ToString().Trim() != "")
                            {
                                rec1 += dsr["ch1name"].ToString().Trim() + " (°F),";
                            }
                            else
                            {
                                rec1 += "Temperature (°F),";
                            }
                        }
                        else
                        {
                            rec1 += "Temperature (°F),";
                        }
                    }

                    // An alarm column is added only when its alarm setting is neither empty nor
                    // "0". Its limit is normalized here once to a dot decimal separator, and
                    // converted to Fahrenheit when needed. The loop then repeats that same text on
                    // every row.
                    if (tempmaxalarm != "" && tempmaxalarm != "0")
                    {
                        rec1 += "High Alarm,";
                        if (currtempunit != "1" && couldnotconvert != false)
                        {
                            // The raw limit is parsed with the invariant culture, so "25.5" gives
                            // 25.5, and ctof turns it into 77.9. The comma-to-dot replace applies
                            // to the formatted result.
                            tempmax = ctof(Convert.ToDouble(tempmax, System.Globalization.CultureInfo.InvariantCulture)).ToString().Replace(",", ".");
                        }
                        else
                        {
                            tempmax = tempmax.Replace(",", ".");
                        }
                    }
                    if (tempminalarm != "" && tempminalarm != "0")
                    {
                        rec1 += "Low Alarm,";
                        if (currtempunit != "1" && couldnotconvert != false)
                        {
                            tempmin = ctof(Convert.ToDouble(tempmin, System.Globalization.CultureInfo.InvariantCulture)).ToString().Replace(",", ".");
                        }
                        else
                        {
                            tempmin = tempmin.Replace(",", ".");
                        }
                    }
                }

                // The four types listed get a humidity heading. The dtc type and any type
                // containing "dtp" instead get a second temperature heading, but only when the
                // first reading has a field 2.
                if (sensortype == "el-wifi-th" || sensortype == "el-wifi-th+" || sensortype == "el-wifi-thp+" || sensortype == "el-wifi-thp")
                {
                    rec1 += "Humidity(%rh),";
                }
                else if (sensortype == "el-wifi-dtc" || sensortype.Contains("dtp"))
                {
                    if (dataparts[2] != "")
                    {
                        if (currtempunit == "1")
                        {
                            if (dsr["ch2name"] != DBNull.Value)
                            {
                                rec1 += dsr["ch2name"].ToString().Trim() + " (°C),";
                            }
                            else
                            {
                                rec1 += "Temperature 2 (°C),";
                            }
                        }
                        else
                        {
                            if (dsr["ch2name"] != DBNull.Value)
                            {
                                rec1 += dsr["ch2name"].ToString().Trim() + " (°F),";
                            }
                            else
                            {
                                rec1 += "Temperature 2 (°F),";
                            }
                        }
                    }
                }

                // For two-channel types, the humidity alarm columns hold the second temperature's
                // limits: they are titled like the first channel's and converted to Fahrenheit the
                // same way. For other types they get an rh suffix, and the limits are written as
                // stored.
                if (humidmaxalarm != "" && humidmaxalarm != "0")
                {
                    if (sensortype == "el-wifi-dtc" || sensortype.Contains("dtp"))
                    {
                        if (dataparts[2] != "")
                        {
                            rec1 += "High Alarm,";
                            if (currtempunit != "1" && couldnotconvert != false)
                            {
                                humidmax = ctof(Convert.ToDouble(humidmax, System.Globalization.CultureInfo.InvariantCulture)).ToString().Replace(",", ".");
                            }
                            else
                            {
                                humidmax = humidmax.Replace(",", ".");
                            }
                        }
                    }
                    else
                    {
                        rec1 += "High Alarm rh,";
                    }
                }
                    
                if (humidminalarm != "" && humidminalarm != "0")
                {
                    if (sensortype == "el-wifi-dtc" || sensortype.Contains("dtp"))
                    {
                        if (dataparts[2] != "")
                        {
                            rec1 += "Low Alarm,";
                            if (currtempunit != "1" && couldnotconvert != false) {
                                humidmin = ctof(Convert.ToDouble(humidmin, System.Globalization.CultureInfo.InvariantCulture)).ToString().Replace(",", ".");
                            }
                            else
                            {
                                humidmin = humidmin.Replace(",", ".");
                            }
                        }
                    }
                    else
                    {
                        rec1 += "Low Alarm rh,";
                    }
                }

                // The dew point heading, and the dew point values in the rows, appear only for the
                // four humidity types and only when Config.softwarename matches the literal here.
                if (sensortype == "el-wifi-th" || sensortype == "el-wifi-th+" || sensortype == "el-wifi-thp+" || sensortype == "el-wifi-thp")
                {
                    if (Config.softwarename == "WiFi Sensor Software")
                    {
                        if (currtempunit == "1")
                        {
                            rec1 += "Dew Point(°C)";
                        }
                        else
                        {
                            rec1 += "Dew Point(°F)";
                        }
                    }
                }
                // With audit set to "1", a final Event column is added, with a comma inserted
                // first if the header does not already end with one. The check after it drops any
                // trailing comma.
                if (dsr["audit"].ToString() == "1")
                {
                    if (rec1.Substring(rec1.Length - 1, 1) != ",") { rec1 += ","; }
                    rec1 += "Event";
                }
                if (rec1.Substring(rec1.Length - 1, 1) == ",")
                {
                    rec1 = rec1.Substring(0, rec1.Length - 1);
                }

                // counter numbers the CSV rows from 1. It is incremented before a row is built, so
                // a row that throws later is dropped but still uses up its number.
                int counter = 0;
                tw2.WriteLine(rec1);
                for (int i = 0; i < readings.Length; i++)
                {
                    if (readings[i] != "")
                    {
                        string[] valuerow = readings[i].Replace('\r', ' ').Split(',');
                        // Blank lines and lines with fewer than five fields are skipped without
                        // using a number.
                        if (valuerow.Length >= 5)
                        {
                            try
                            {
                                counter++;
                                // The row at index 1 takes its time as the start time plus
                                // sampleperiod seconds instead of its own field. Every other row
                                // parses its own first field with Convert.ToDateTime, which
                                // follows the current culture. With a start of 10:00:00 and
                                // sampleperiod 60, row 1 shows 10:01:00. Times are written as
                                // dd/MM/yyyy HH:mm:ss with zero padding.
                                if (i == 1)
                                {
                                    DateTime newdt = startdatetime.AddSeconds(Convert.ToInt32(dsr["sampleperiod"]));
                                    timestr = newdt.Day.ToString().PadLeft(2, '0') + "/" + newdt.Month.ToString().PadLeft(2, '0') + "/" + newdt.Year.ToString() + " " + newdt.Hour.ToString().PadLeft(2, '0') + ":" + newdt.Minute.ToString().PadLeft(2, '0') + ":" + newdt.Second.ToString().PadLeft(2, '0');
                                    rec1 = counter.ToString() + "," + timestr + ",";
                                }
                                else
                                {
                                    DateTime newdt = Convert.ToDateTime(valuerow[0]);
                                    timestr = newdt.Day.ToString().PadLeft(2, '0') + "/" + newdt.Month.ToString().PadLeft(2, '0') + "/" + newdt.Year.ToString() + " " + newdt.Hour.ToString().PadLeft(2, '0') + ":" + newdt.Minute.ToString().PadLeft(2, '0') + ":" + newdt.Second.ToString().PadLeft(2, '0');
                                    rec1 = counter.ToString() + "," + timestr + ",";
                                }
                                // Types containing "+" get two-decimal formats and the others one
                                // decimal. In Celsius the stored text is written with commas
                                // turned into dots. In Fahrenheit it is parsed with the invariant
                                // culture and converted through ctof, which already rounds to one
                                // decimal, so 21.3 becomes 70.30 under the two-decimal format.
                                if (sensortype.Contains("+"))
                                {
                                    if (valuerow[1].Trim() != "")
                                    {
                                        if (currtempunit == "1")
                                        {
                                            rec1 += string.Format("{0:0.00}", valuerow[1].Replace(",", ".")) + ",";
                                            
                                        }
                                        else
                                        {
                                            rec1 += string.Format("{0:0.00}", ctof(Convert.ToDouble(valuerow[1], System.Globalization.CultureInfo.InvariantCulture))).Replace(",", ".") + ",";
                                        }
                                    }
                                }
                                else
                                {
                                    if (valuerow[1].Trim() != "")
                                    {
                                        if (currtempunit == "1")
                                        {
                                            rec1 += string.Format("{0:0.0}", valuerow[1].Replace(",", ".")) + ",";
                                        }
                                        else
                                        {
                                            rec1 += string.Format("{0:0.0}", ctof(Convert.ToDouble(valuerow[1], System.Globalization.CultureInfo.InvariantCulture))).Replace(",", ".") + ",";
                                        }
                                    }
                                }
                                // Limit columns repeat the normalized text on every row, but only
                                // on rows whose temperature field is non-empty, matching when a
                                // temperature value was added.
                                if (tempmaxalarm != "" && tempmaxalarm != "0")
                                {
                                    if (valuerow[1] != "")
                                    {
                                        rec1 += tempmax + ",";
                                    }
                                }
                                if (tempminalarm != "" && tempminalarm != "0")
                                {
                                    if (valuerow[1] != "")
                                    {
                                        rec1 += tempmin + ",";
                                    }
                                }
                                // Field 2 is humidity for the humidity types, written from its
                                // stored text. For the two-channel types it is the second
                                // temperature, converted like field 1. An empty field 2 adds
                                // nothing.
                                if (sensortype == "el-wifi-th")
                                {
                                    if (valuerow[2] != "")
                                    {
                                        rec1 += string.Format("{0:0.0}", valuerow[2].Replace(",", ".")) + ",";
                                    }
                                }
                                else
                                {
                                    if (sensortype == "el-wifi-dtc" || sensortype.Contains("dtp"))
                                    {
                                        if (valuerow[2].Trim() != "")
                                        {
                                            if (currtempunit == "1")
                                            {
                                                rec1 += string.Format("{0:0.0}", valuerow[2].Replace(",", ".")) + ",";
                                            }
                                            else
                                            {
                                                rec1 += string.Format("{0:0.0}", ctof(Convert.ToDouble(valuerow[2], System.Globalization.CultureInfo.InvariantCulture))).Replace(",", ".") + ",";
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (sensortype == "el-wifi-th+" || sensortype == "el-wifi-thp+" || sensortype == "el-wifi-thp")
                                        {
                                            rec1 += string.Format("{0:0.00}", valuerow[2].Replace(",", ".")) + ",";
                                        }
                                    }
                                }
                                // The field 2 limit columns follow the same rule: they are added
                                // only when field 2 is non-empty.
                                if (humidmaxalarm != "" && humidmaxalarm != "0")
                                {
                                    if (valuerow[2] != "")
                                    {
                                        rec1 += humidmax + ",";
                                    }
                                }
                                if (humidminalarm != "" && humidminalarm != "0")
                                {
                                    if (valuerow[2] != "")
                                    {
                                        rec1 += humidmin + ",";
                                    }
                                }
                                if (sensortype == "el-wifi-th" || sensortype == "el-wifi-th+" || sensortype == "el-wifi-thp+" || sensortype == "el-wifi-thp")
                                {
                                    if (Config.softwarename == "WiFi Sensor Software")
                                    {
                                        // Dew point from temperature T in field 1 (Celsius) and
                                        // relative humidity RH in field 2. First v = 0.66077 +
                                        // 7.5T/(237.3+T) + log10(RH) - 2, then dew = (0.66077 -
                                        // v)·237.3/(v - 8.16077). For T = 20 and RH = 50, v ≈
                                        // 0.66077 + 0.58298 - 0.30103 = 0.94272, so dew ≈ 9.27 °C.
                                        // A non-numeric field throws and drops the row.
                                        double dpcalcv = 0.66077 + 7.5 * Convert.ToDouble(valuerow[1], System.Globalization.CultureInfo.InvariantCulture) / (237.3 + Convert.ToDouble(valuerow[1], System.Globalization.CultureInfo.InvariantCulture)) + (Math.Log10(Convert.ToDouble(valuerow[2], System.Globalization.CultureInfo.InvariantCulture)) - 2);
                                        double dpfinal = (0.66077 - dpcalcv) * 237.3 / (dpcalcv - 8.16077);
                                        // Types containing "+" show the dew point with one decimal
                                        // and the others with two. Fahrenheit values first pass
                                        // through ctof.
                                        if (sensortype.Contains("+"))
                                        {
                                            if (currtempunit == "1")
                                            {
                                                rec1 += string.Format("{0:0.0}", dpfinal).Replace(",", ".") + ",";
                                            }
                                            else
                                            {
                                                rec1 += string.Format("{0:0.0}", ctof(dpfinal)).Replace(",", ".") + ",";
                                            }
                                        }
                                        else
                                        {
                                            if (currtempunit == "1")
                                            {
                                                rec1 += string.Format("{0:0.00}", dpfinal).Replace(",", ".") + ",";
                                            }
                                            else
                                            {
                                                rec1 += string.Format("{0:0.00}", ctof(dpfinal)).Replace(",", ".") + ",";
                                            }
                                        }
                                    }
                                }
                                // Field 5 holds the event text; a row without it has no Event
                                // value, and the exception from the missing index is swallowed.
                                if (dsr["audit"].ToString() == "1")
                                {
                                    try
                                    {
                                        rec1 += valuerow[5] + ",";
                                    }
                                    catch
                                    {
                                    }
                                }

                                // Every appended value ends with a comma, so cutting the last
                                // character removes the trailing separator.
                                rec1 = rec1.Substring(0, rec1.Length - 1);
                                tw2.WriteLine(rec1);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                tw2.Close();
                tw2.Dispose();
            }
        // Reached after an export or a skipped one, so clearing runs even when no CSV was written.
        // archiveIt runs only after a successful deleteData, but createData runs either way and
        // its result becomes the return value.
        backfromcheckzero:
            if (clearIt)
            {
                if (deleteData(sensorid))
                {
                    if (archive)
                    {
                        archiveIt(userPath, sensorid);
                    }
                }
                return (createData(sensorid));
            }
            return true;
        }

        /// <summary>
        /// Clears a sensor's stored readings after saving them. Sensors whose type contains "alert"
        /// are left alone and return true. With useSQL, the live Sensor_&lt;mac&gt;.sdf is copied
        /// to the user folder under a name stamped with its first and last reading, exported there
        /// by sqlBits.createCSV, then deleted. Otherwise the text log is exported by createCSV as a
        /// current file, renamed, then deleted. Returns false as soon as a step fails.
        /// </summary>
        public static bool deleteData(int sensorid)
        {
            if (useSQL)
            {
                string mac = "";
                OleDbCommand macq = new OleDbCommand("SELECT macaddress from sensors where sensorid = @sensorid", dbconn);
                macq.Parameters.AddWithValue("@sensorid", sensorid);
                try
                {
                    // Dots in the stored MAC become dashes to form the file name. A query error,
                    // or a null result that makes ToString throw, is caught and returns false.
                    mac = macq.ExecuteScalar().ToString().Replace('.', '-');
                }
                catch
                {
                    return false;
                }
                macq.Dispose();

                string sensortype = "";
                macq = new OleDbCommand("SELECT sensortype from sensors where sensorid = @sensorid", dbconn);
                macq.Parameters.AddWithValue("@sensorid", sensorid);
                try
                {
                    sensortype = macq.ExecuteScalar().ToString().ToLower();
                }
                catch
                {
                    return false;
                }
                macq.Dispose();

                if (sensortype.Contains("alert"))
                {
                    return true;
                }
                string currentPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string userPath = Path.Combine(currentPath, Config.softwarename);

                // Saving is skipped when the log has no readings, but the live file is still
                // deleted below.
                int cnt = sqlBits.countReadings(System.Windows.Forms.Application.StartupPath + "\\Sensor_" + mac + ".sdf");
                if (cnt > 0)
                {
                    DateTime mindt = sqlBits.getDate("SELECT min(readingdate) from readings", System.Windows.Forms.Application.StartupPath + "\\Sensor_" + mac + ".sdf");
                    DateTime maxdt = sqlBits.getDate("SELECT max(readingdate) from readings", System.Windows.Forms.Application.StartupPath + "\\Sensor_" + mac + ".sdf");
                    try
                    {
                        // A stamped copy with the same name from an earlier call is removed first,
                        // because File.Copy without an overwrite flag throws when the target
                        // exists. A missing file is not an error for File.Delete.
                        System.IO.File.Delete(userPath + "\\Sensor" + mac + "_" + mindt.Day.ToString() + "_" + mindt.Month.ToString() + "_" + mindt.Year.ToString() + "_" + mindt.Hour.ToString() + "_" + mindt.Minute.ToString() + "_" + mindt.Second.ToString() + "_" + maxdt.Day.ToString() + "_" + maxdt.Month.ToString() + "_" + maxdt.Year.ToString() + "_" + maxdt.Hour.ToString() + "_" + maxdt.Minute.ToString() + "_" + maxdt.Second.ToString() + ".sdf");
                    }
                    catch
                    {
                    }
                    try
                    {
                        System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + "\\Sensor_" + mac + ".sdf", userPath + "\\Sensor" + mac + "_" + mindt.Day.ToString() + "_" + mindt.Month.ToString() + "_" + mindt.Year.ToString() + "_" + mindt.Hour.ToString() + "_" + mindt.Minute.ToString() + "_" + mindt.Second.ToString() + "_" + maxdt.Day.ToString() + "_" + maxdt.Month.ToString() + "_" + maxdt.Year.ToString() + "_" + maxdt.Hour.ToString() + "_" + maxdt.Minute.ToString() + "_" + maxdt.Second.ToString() + ".sdf");
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Error deleting", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return false;
                    }
                    // An empty string from sqlBits.createCSV counts as failure: the copy stays in
                    // the user folder and the live database is kept.
                    if (sqlBits.createCSV(userPath + "\\Sensor" + mac + "_" + mindt.Day.ToString() + "_" + mindt.Month.ToString() + "_" + mindt.Year.ToString() + "_" + mindt.Hour.ToString() + "_" + mindt.Minute.ToString() + "_" + mindt.Second.ToString() + "_" + maxdt.Day.ToString() + "_" + maxdt.Month.ToString() + "_" + maxdt.Year.ToString() + "_" + maxdt.Hour.ToString() + "_" + maxdt.Minute.ToString() + "_" + maxdt.Second.ToString() + ".sdf") == "")
                    {
                        MessageBox.Show("Error deleting", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return false;
                    }
                }
                int i = 0;
                // Up to three delete attempts. Each waits 500 ms first, and a failure waits
                // another 500 ms before the next try, so giving up takes about 2.5 seconds.
                while (true)
                {
                    i++;
                    try
                    {
                        Thread.Sleep(500);
                        System.IO.File.Delete(System.Windows.Forms.Application.StartupPath + "\\Sensor_" + mac + ".sdf");
                        break;
                    }
                    catch
                    {
                        if (i >= 3)
                        {
                            return false;
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                    }
                }
            }
            else
            {
                // Text-log mode repeats the type check, then writes a current export with
                // createCSV before removing the log. isCurrent is true and clearIt false there, so
                // that call does not come back into this method.
                string sensortype = "";
                OleDbCommand macq = new OleDbCommand("SELECT sensortype from sensors where sensorid = @sensorid", dbconn);
                macq.Parameters.AddWithValue("@sensorid", sensorid);
                try
                {
                    sensortype = macq.ExecuteScalar().ToString().ToLower();
                }
                catch (Exception macqErr)
                {
                    sensorDebug += Environment.NewLine + macqErr.Message;
                    return false;
                }
                macq.Dispose();

                if (sensortype.Contains("alert"))
                {
                    return true;
                }
                
                if (!createCSV(sensorid, true, false, false))
                {
                    return false;
                }
                int i = 0;
                int deletes = 0;
                while (true)
                {
                    i++;
                    try
                    {
                        // The file is renamed to delsensorN.wdf before deletion. Once the rename
                        // succeeds, the live name is free for createData, and only the delete is
                        // tried again. Each is tried up to three times, 500 ms apart.
                        if (deletes == 0)
                            System.IO.File.Move(System.Windows.Forms.Application.StartupPath + "\\sensor" + sensorid.ToString() + ".wdf", System.Windows.Forms.Application.StartupPath + "\\delsensor" + sensorid.ToString() + ".wdf");
                    }
                    catch (Exception err)
                    {
                        if (i >= 3)
                        {
                            if (showDebug)
                            {
                                MessageBox.Show(err.Message);
                            }
                            sensorDebug += Environment.NewLine + err.Message;
                            return false;
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                        continue;
                    }
                    // Resetting i after a successful rename means i only counts rename failures.
                    i = 0;
                    try
                    {
                        Thread.Sleep(500);
                        System.IO.File.Delete(System.Windows.Forms.Application.StartupPath + "\\delsensor" + sensorid.ToString() + ".wdf");
                            break;
                    }
                    catch(Exception err)
                    {
                        // deletes counts failed deletes. Once it is nonzero, it also keeps later
                        // passes from trying the rename again, since the file already carries its
                        // del name.
                        if (++deletes >= 3)
                        {
                            if (showDebug)
                            {
                                MessageBox.Show(err.Message);
                            }
                            sensorDebug += Environment.NewLine + err.Message;
                            return false;
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Tests connectivity by opening a response stream and disposing it unread; success means
        /// the request completed without an exception. A given URL is tried alone. With none, two
        /// fixed public sites are tried in turn, the second only after the first fails. Any
        /// exception, including a DNS failure, a refused connection or an HTTP error status, gives
        /// false.
        /// </summary>
        public static bool checkOnline(string urlToCheck = "")
        {
            if (urlToCheck != "")
            {
                try
                {
                    using (var client = new WebClient())
                    using (client.OpenRead(urlToCheck))
                        return true;
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                try
                {
                    using (var client = new WebClient())
                    using (client.OpenRead("http://www.google.com"))
                        return true;
                }
                catch
                {
                    try
                    {
                        using (var client = new WebClient())
                        using (client.OpenRead("http://www.microsoft.com"))
                            return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Marks a sensor's earlier exports as old after a clear. Any exception ends the remaining
        /// work silently, and the method returns true in every case, so callers cannot tell whether
        /// files were moved.
        /// </summary>
        public static bool archiveIt(string newPath, int sensorid)
        {
            try
            {
                string mac = "";
                // In SQL mode the MAC, with dots turned into dashes, is matched against file
                // names; a failed lookup leaves it empty.
                if (useSQL)
                {
                    OleDbCommand macq = new OleDbCommand("SELECT macaddress from sensors where sensorid = @sensorid", dbconn);
                    macq.Parameters.AddWithValue("@sensorid", sensorid);
                    try
                    {
                        mac = macq.ExecuteScalar().ToString().Replace('.', '-');
                    }
                    catch (Exception)
                    {
                    }
                    macq.Dispose();
                }
                String[] files = Directory.GetFiles(newPath, "*.txt", SearchOption.TopDirectoryOnly);
                foreach (string f in files)
                {
                    // With useSQL, .txt exports matching sensor+mac are deleted unless the name
                    // already contains oldsensor. In text mode, files matching sensorN_ are
                    // renamed by replacing every lowercase "sensor" in the full path with
                    // "oldsensor". The "_" after the id keeps sensor 1 from matching sensor 10's
                    // files.
                    if (useSQL)
                    {
                        if (f.ToLower().Contains("sensor" + mac.Replace(".", "_").ToLower()))
                        {
                            if (!f.ToLower().Contains("oldsensor" + mac.Replace(".", "_").ToLower()))
                            {
                                File.Delete(f);
                            }
                        }
                    }
                    else
                    {
                        if (f.ToLower().Contains("sensor" + sensorid.ToString() + "_"))
                        {
                            if (!f.ToLower().Contains("oldsensor" + sensorid.ToString() + "_"))
                            {
                                File.Move(f, f.Replace("sensor", "oldsensor"));
                            }
                            
                        }
                        
                    }

                }
                if (useSQL)
                {
                    files = Directory.GetFiles(newPath, "*.sdf", SearchOption.TopDirectoryOnly);
                    foreach (string f in files)
                    {
                        if (f.ToLower().Contains("sensor" + mac.Replace(".", "_").ToLower()))
                        {
                            if (!f.ToLower().Contains("oldsensor" + mac.Replace(".", "_").ToLower()))
                            {
                                // Only the file name part is changed, replacing the case-sensitive
                                // "Sensor" that deleteData uses in its stamped copies.
                                File.Move(f, Path.Combine(Path.GetDirectoryName(f), Path.GetFileName(f).Replace("Sensor", "oldSensor")));
                            }
                        }
                        
                    }
                }

                //archive copies now
                if (datacopypath != "")
                {
                    // Copies in datacopypath count only when their path contains this machine's
                    // name and Config.sensorname followed by the id, both compared in lower case.
                    // Matches get "old" put before Config.sensorname, and files already prefixed
                    // that way are left alone.
                    files = Directory.GetFiles(datacopypath, "*.wdf", SearchOption.TopDirectoryOnly);
                    foreach (string f in files)
                    {
                        if (f.ToLower().Contains(Environment.MachineName.ToLower()))
                        {
                            if (f.ToLower().Contains(Config.sensorname.ToLower() + sensorid.ToString()))
                            {
                                if (!f.ToLower().Contains("old" + Config.sensorname.ToLower() + sensorid.ToString()))
                                {
                                    File.Move(f, f.Replace(Config.sensorname, "old" + Config.sensorname));
                                }
                            }
                        }
                    }
                    if (useSQL)
                    {
                        files = Directory.GetFiles(datacopypath, "*.sdf", SearchOption.TopDirectoryOnly);
                        foreach (string f in files)
                        {
                            if (f.ToLower().Contains(Environment.MachineName.ToLower()))
                            {
                                if (f.ToLower().Contains(Config.sensorname.ToLower() + sensorid.ToString()))
                                {
                                    if (!f.ToLower().Contains("old" + Config.sensorname.ToLower() + sensorid.ToString()))
                                    {
                                        File.Move(f, f.Replace(Config.sensorname, "old" + Config.sensorname));
                                    }
                                }
                            }
                        }
                    }
                }
                
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Moves a sensor's exports, current and old, from newPath into archiveFolder, renaming
        /// them after the sensor's stored name. With useSQL it looks at .sdf files matched by MAC;
        /// otherwise at .txt files matched by sensorN_ or oldsensorN_. It stops and returns false
        /// at the first move that fails, for example when archiveFolder already holds that name,
        /// and files moved before then stay moved.
        /// </summary>
        public static bool archiveToFolder(string newPath, string archiveFolder, int sensorid)
        {
            //archive readings locally
            string[] files;
            string mac = "";
            string sensorname = "";
            if (useSQL)
            {
                files = Directory.GetFiles(newPath, "*.sdf", SearchOption.TopDirectoryOnly);
                OleDbCommand macq = new OleDbCommand("SELECT macaddress from sensors where sensorid = @sensorid", dbconn);
                macq.Parameters.AddWithValue("@sensorid", sensorid);
                try
                {
                    mac = macq.ExecuteScalar().ToString().Replace('.', '-');
                }
                catch
                {
                }
                macq.Dispose();
            }
            else
            {
                files = Directory.GetFiles(newPath, "*.txt", SearchOption.TopDirectoryOnly);
                // Text mode never compares against mac, so this value only fills the variable.
                mac = "NOTINUSE";
            }
            OleDbCommand sensornameq = new OleDbCommand("SELECT sensorname from sensors where sensorid = @sensorid", dbconn);
            sensornameq.Parameters.AddWithValue("@sensorid", sensorid);
            try
            {
                // A missing name or a failed query leaves sensorname empty, and the files then
                // keep their original names.
                sensorname = sensornameq.ExecuteScalar().ToString();
            }
            catch
            {
            }
            sensornameq.Dispose();

            foreach (string f in files)
            {
                if ((!useSQL && (f.ToLower().Contains("sensor" + sensorid.ToString() + "_") || f.ToLower().Contains("oldsensor" + sensorid.ToString() + "_"))) || ((useSQL) && (f.ToLower().Contains("sensor" + mac.ToLower()) || (f.ToLower().Contains("oldsensor" + mac.ToLower())))))
                {
                    string newname = Path.GetFileName(f);
                    if (sensorname != "")
                    {
                        // The old prefix is replaced first, through a placeholder; replacing
                        // "sensor3" first would turn "oldsensor3_..." into "old<name>_...". With
                        // sensor 3 named Fridge, both "oldsensor3_5_..." and "sensor3_5_..."
                        // become "Fridge_5_...".
                        newname = newname.Replace("oldsensor" + sensorid.ToString(), "XXXXX");
                        newname = newname.Replace("sensor" + sensorid.ToString(), "XXXXX");
                        newname = newname.Replace("XXXXX", sensorname);
                    }
                    try
                    {
                        File.Move(f, archiveFolder + "\\" + newname);
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Opens datapath for appending, creating it if needed, and stores the writer in
        /// senconns[sensorid]. Any failure, including an id outside 0 to 499, returns false.
        /// </summary>
        public static bool sensordataconnect(string datapath, int sensorid)
        {
            try
            {
                senconns[sensorid] = new StreamWriter(datapath, true, Encoding.Default);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces the live log with a copy of the blsensor.wdf template from the startup folder.
        /// The old file is deleted first, ignoring errors, because File.Copy without overwrite
        /// fails when the target exists. The copy is tried up to three times, 100 ms apart. On the
        /// final failure the message replaces sensorDebug and false is returned; success sets
        /// recreateData.
        /// </summary>
        public static bool createData(int sensorid)
        {
            byte tries = 1;
            try
            {
                System.IO.File.Delete(System.Windows.Forms.Application.StartupPath + "\\sensor" + sensorid.ToString() + ".wdf");
            }
            catch
            {
            }
            while(true)
            {
                try
                {
                    System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + "\\blsensor.wdf", System.Windows.Forms.Application.StartupPath + "\\sensor" + sensorid.ToString() + ".wdf");
                    break;
                }
                catch(Exception e)
                {
                    if (tries >= 3)
                    {
                        if (showDebug)
                        {
                            MessageBox.Show(e.Message);
                        }
                        sensorDebug = e.Message;
                        return false;
                    }
                    else
                    {
                        tries++;
                        Thread.Sleep(100);
                    }
                    
                }
            }

            recreateData = true;
            return true;
        }

        /// <summary>
        /// Rebuilds the log keeping only readings numbered below samplestartno. It reads the body
        /// of sensorN.wdf, skipping the header line, then calls deleteData, which exports and
        /// removes the log, and createData, which puts the template back. Each kept line is then
        /// appended, trimmed, in its original order. Field 3 is the sample number, so with
        /// samplestartno 40, lines numbered 38, 39, 40 and 41 leave 38 and 39. Returns false if the
        /// read, delete or recreate fails, or a line cannot be parsed.
        /// </summary>
        public static bool rebuildFile(int sensorid, uint samplestartno)
        {
            string sensordata = "";
            try
            {
                TextReader tr = new StreamReader(System.Windows.Forms.Application.StartupPath + "\\sensor" + sensorid.ToString() + ".wdf");
                tr.ReadLine();
                sensordata = tr.ReadToEnd();
                tr.Close();
                tr.Dispose();
            }
            catch
            {
                return false;
            }

            if (globalclass.deleteData(sensorid))
            {
                if (!globalclass.createData(sensorid))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            bool retbool = true;
            string[] lines = sensordata.Split('\n');
            
            string[] vals = null;
            try
            {
                TextWriter tw = new StreamWriter(System.Windows.Forms.Application.StartupPath + "\\sensor" + sensorid + ".wdf", true, Encoding.Default);

                for (int i = 0; i < lines.Length; i++)
                {
                    vals = lines[i].Replace('\r', ' ').Split(',');
                    // Lines with fewer than four fields, such as the empty piece after the final
                    // newline, are dropped without a check.
                    if (vals.Length > 3)
                    {
                        try
                        {
                            
                            // The int field is compared with the uint bound as long values, so a
                            // negative sample number is always kept.
                            if (Convert.ToInt32(vals[3]) < samplestartno)
                            {
                                tw.WriteLine(lines[i].Replace('\r', ' ').Trim());
                            }
                        }
                        catch (Exception e)
                        {
                            // When a sample number does not parse, the id, the bound, the raw data
                            // and the message go to rebuilderror_<stamp>.txt in the startup
                            // folder, and the loop stops. The new log keeps the lines written
                            // before that point, and false is returned.
                            DateTime now = DateTime.Now;
                            TextWriter twerr = new StreamWriter(System.Windows.Forms.Application.StartupPath + "\\rebuilderror_" + now.Day.ToString() + "_" + now.Month.ToString() + "_" + now.Year.ToString() + "_" + now.Hour.ToString() + "_" + now.Minute.ToString() + "_" + now.Second.ToString() + ".txt", false, Encoding.Default);
                            twerr.WriteLine("sensorid: " + sensorid.ToString());
                            twerr.WriteLine("samplestartno: " + samplestartno.ToString());
                            twerr.Write(sensordata + "\n");
                            twerr.Write(e.Message);
                            twerr.Close();
                            retbool = false;
                            break;
                        }
                    }
                }
                tw.Close();
                tw.Dispose();
            }
            catch
            {
                retbool = false;
            }

            return retbool;
        }

        /// <summary>
        /// Converts Celsius to Fahrenheit, rounded to one decimal. 21.3 gives 70.34, returned as
        /// 70.3, and -40 gives -40.
        /// </summary>
        public static double ctof(double c)
        {
            return Math.Round((1.8 * c + 32), 1);
        }

        /// <summary>
        /// Accepts a name when every character is a letter, a digit or one of - + # _ ( ) @ &amp;.
        /// Whitespace trims to an empty string and is skipped, so spaces are allowed. Char.IsLetter
        /// and Char.IsNumber accept any Unicode letter or number, so accented letters pass. "Room
        /// 2(A)" gives true, "Lab/1" stops at '/' and gives false, and an empty string gives true.
        /// </summary>
        public static bool checkValidCharacters(string name){
            string currchar = "";
            bool valid = true;

            for (int i = 0; i < name.Length; i++)
            {
                currchar = name.Substring(i, 1).Trim();
                if (currchar != "")
                {
                    if (Char.IsLetter(Convert.ToChar(currchar)) || Char.IsNumber(Convert.ToChar(currchar)) || currchar == "-" || currchar == "+" || currchar == "#" || currchar == "_" || currchar == "(" || currchar == ")" || currchar == "@" || currchar == "&")
                    {
                        valid = true;
                    }
                    else
                    {
                        valid = false;
                        break;
                    }
                }
            }

            return valid;
        }

        /// <summary>
        /// Returns true only when the v3.5 setup key exists under HKEY_LOCAL_MACHINE and has a
        /// Version value. A missing key or value makes the chained calls throw a
        /// NullReferenceException, which is caught as false, and a registry access error also gives
        /// false.
        /// </summary>
        public static bool net35()
        {
            try
            {
                object v = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v3.5", false).GetValue("Version");

                String build = v.ToString();
        
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Collects the default gateways of every network adapter through WMI on the local machine,
        /// keeping only entries that contain a dot, which leaves out IPv6 addresses. Adapters
        /// without a gateway report null and are skipped, and a gateway shared by two adapters
        /// appears twice. Connection and query errors are not caught and reach the caller.
        /// </summary>
        public static System.Collections.ArrayList getNetworkInfo()
        {
            System.Collections.ArrayList retarray = new System.Collections.ArrayList();

            System.Management.ManagementScope oMs = new System.Management.ManagementScope("\\\\localhost");
            oMs.Connect();

            //Get all IP Addresses and other Info using WMI
            System.Management.ObjectQuery oQuery = new System.Management.ObjectQuery("SELECT * FROM Win32_NetworkAdapterConfiguration");
            System.Management.ManagementObjectSearcher oSearcher = new System.Management.ManagementObjectSearcher(oMs, oQuery);

            foreach (System.Management.ManagementObject oReturn in oSearcher.Get())
            {
                 string[] addresses = oReturn["DefaultIPGateway"] as string[];
                if (addresses != null)
                {
                    foreach (string s in addresses)
                    {
                        if (s.Contains("."))
                        {
                            retarray.Add(s);
                        }
                    }
                }
            }
            return retarray;
        }
    }
}
