/*
 * Keeps one SQL Server Compact database per sensor, named from the sensor's MAC address. Sensor
 * settings come from a central OLE DB database reached through globalclass.dbconn. Open per-sensor
 * connections live in the static sqlconns map keyed by sensor id, and many methods look their
 * connection up there, so addConnection or a newSensor overload must register it first. Schema
 * upgrades patch older sensor files and the blank template blsensor.sdf. Replacing data moves the
 * live file into an archive folder under Documents, named by its first and last reading times,
 * then seeds a fresh copy of the template. Archives can be counted, queried, renamed aside or
 * exported as comma-separated text.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Data;
using System.Data.SqlServerCe;
using System.Data.OleDb;
using System.IO;
using System.Globalization;
using System.Windows.Forms;

namespace WiFi_TH
{
    /// <summary>
    /// Static helpers only; the one piece of shared state is the sqlconns map declared further
    /// down.
    /// </summary>
    class sqlBits
    {
        /// <summary>
        /// Upgrades every per-sensor file listed in the central sensors table. Each path is
        /// StartupPath plus Sensor_ plus the MAC with dots turned into dashes, so a MAC of a.b maps
        /// to Sensor_a-b.sdf. A file that cannot be opened is skipped rather than ending the run,
        /// and the method returns true whenever the central query itself does not throw.
        /// </summary>
        public static bool updateData()
        {
            SqlCeCommand sqlComm = new SqlCeCommand();
            DataSet sensors = new DataSet();
            // DataAdapter.Fill opens globalclass.dbconn if it is closed and restores its state
            // afterwards; only the macaddress column is read.
            OleDbDataAdapter da = new OleDbDataAdapter("SELECT macaddress from sensors", globalclass.dbconn);
            da.Fill(sensors);
            foreach (DataRow dr in sensors.Tables[0].Rows)
            {
                SqlCeConnection sqlconn = new SqlCeConnection("Data Source=" + Application.StartupPath + "\\Sensor_"+dr[0].ToString().Replace('.','-')+".sdf;Password=YOUR_DB_PASSWORD;");
                try
                {
                    sqlconn.Open();
                } catch
                {
                    // The connection is disposed before moving on so a skipped sensor leaves
                    // nothing open.
                    sqlconn.Dispose();
                    sqlComm.Dispose();
                    continue;
                }

                // Each ALTER runs in its own try so one failing step does not stop the later ones.
                // On a file already upgraded, the column exists, the statement throws and the
                // empty catch treats it as done. The 0 default supplies audit for readings rows
                // already present, which the NOT NULL constraint requires.
                sqlComm = new SqlCeCommand("ALTER TABLE readings ADD COLUMN audit tinyint NOT NULL default 0", sqlconn);
                try
                {
                    sqlComm.ExecuteNonQuery();
                } catch (Exception)
                {
                    //already done
                }
                // sampleperiod is added as nullable, so upgraded files hold null until a value is
                // written. getMaxDate and createCSV then derive the period from the gap between
                // stored readings instead.
                sqlComm = new SqlCeCommand("ALTER TABLE sensors ADD COLUMN sampleperiod int", sqlconn);
                try
                {
                    sqlComm.ExecuteNonQuery();
                } catch (Exception)
                {
                    //already done
                }
                sqlComm.Dispose();
                // newalarms defaults to 0, which createCSV treats like a file without the column:
                // for non-Celsius sensors the alarm thresholds are passed through globalclass.ctof
                // before printing.
                sqlComm = new SqlCeCommand("ALTER TABLE sensors ADD COLUMN newalarms tinyint NOT NULL DEFAULT 0", sqlconn);
                try
                {
                    sqlComm.ExecuteNonQuery();
                }
                catch (Exception)
                {
                    //already done
                }
                sqlComm.Dispose();
                // The two label columns hold per-channel names; createCSV uses a non-null label in
                // place of the default column heading.
                sqlComm = new SqlCeCommand("ALTER TABLE sensors ADD COLUMN channel1label nvarchar(50) null", sqlconn);
                try
                {
                    sqlComm.ExecuteNonQuery();
                } catch
                {
                    //already done
                }
                sqlComm = new SqlCeCommand("ALTER TABLE sensors ADD COLUMN channel2label nvarchar(50) null", sqlconn);
                try
                {
                    sqlComm.ExecuteNonQuery();
                }
                catch
                {
                    //already done
                }
                sqlComm.Dispose();
                // Making reading1 nullable lets a readings row carry only the second channel;
                // createCSV tests every reading for DBNull before writing it.
                sqlComm = new SqlCeCommand("ALTER TABLE readings ALTER COLUMN reading1 FLOAT NULL", sqlconn);
                try
                {
                    sqlComm.ExecuteNonQuery();
                } catch (Exception)
                {
                    //already done
                }
                sqlComm.Dispose();
                // Each sensor's connection is closed and disposed before the loop opens the next
                // one.
                sqlconn.Close();
                sqlconn.Dispose();
            }
            return true;
        }
        /// <summary>
        /// Applies the same six schema steps to the blank template blsensor.sdf. createSQLData
        /// copies this template for every new sensor file and its INSERT names newalarms,
        /// sampleperiod and both label columns, so the template needs them. Unlike updateData, this
        /// returns false when the template cannot be opened.
        /// </summary>
        public static bool updateblData()
        {
            SqlCeConnection sqlconn = new SqlCeConnection("Data Source=" + Application.StartupPath + "\\blsensor.sdf;Password=YOUR_DB_PASSWORD;");
            try
            {
                sqlconn.Open();
            } catch
            {
                sqlconn.Dispose();
                return false;
            }

            // Errors are swallowed per statement, as in updateData, so calling this on an already
            // upgraded template has no further effect.
            SqlCeCommand sqlComm = new SqlCeCommand("ALTER TABLE readings ADD COLUMN audit tinyint NOT NULL default 0", sqlconn);
            try
            {
                sqlComm.ExecuteNonQuery();
            }
            catch (Exception)
            {
                //already done
            }
            sqlComm.Dispose();
            sqlComm = new SqlCeCommand("ALTER TABLE sensors ADD COLUMN sampleperiod int", sqlconn);
            try
            {
                sqlComm.ExecuteNonQuery();
            }
            catch (Exception)
            {
                //already done
            }
            sqlComm.Dispose();
            sqlComm = new SqlCeCommand("ALTER TABLE sensors ADD COLUMN newalarms tinyint NOT NULL DEFAULT 0", sqlconn);
            try
            {
                sqlComm.ExecuteNonQuery();
            }
            catch (Exception)
            {
                //already done
            }
            sqlComm.Dispose();
            sqlComm = new SqlCeCommand("ALTER TABLE sensors ADD COLUMN channel1label nvarchar(50) null", sqlconn);
            try
            {
                sqlComm.ExecuteNonQuery();
            }
            catch
            {
                //already done
            }
            sqlComm = new SqlCeCommand("ALTER TABLE sensors ADD COLUMN channel2label nvarchar(50) null", sqlconn);
            try
            {
                sqlComm.ExecuteNonQuery();
            }
            catch
            {
                //already done
            }
            sqlComm.Dispose();
            sqlComm = new SqlCeCommand("ALTER TABLE readings ALTER COLUMN reading1 FLOAT NULL", sqlconn);
            try
            {
                sqlComm.ExecuteNonQuery();
            }
            catch (Exception)
            {
                //already done
            }
            sqlComm.Dispose();
            sqlconn.Close();
            sqlconn.Dispose();
            return true;
        }
        /// <summary>
        /// Archives a sensor's readings and starts a fresh file. With newSensor false the caller's
        /// existing sqlconns entry is used and must be open: replaceSQLdata(int) counts readings
        /// first, treats a failed count as zero, and then recreates the file without archiving.
        /// With newSensor true any existing entry is closed and dropped. A new connection to the
        /// live file is then registered and opened. Afterwards it is closed and removed again, so
        /// the id is left unregistered.
        /// </summary>
        public static bool replaceSQLdata(int sensorid,bool newSensor)
        {
            if (newSensor)
            {
                // The indexer throws KeyNotFoundException for an id that is not registered; the
                // empty catch lets setup continue.
                try
                {
                    SqlCeConnection conn = sqlconns[sensorid];
                    conn.Close();
                    conn.Dispose();
                } catch
                {
                }
                try
                {
                    sqlconns.Remove(sensorid);
                } catch {
                }
                String maccode = "";
                OleDbCommand holdcomm = new OleDbCommand("SELECT macaddress from sensors where sensorid = @sensorid", globalclass.dbconn);
                holdcomm.Parameters.AddWithValue("@sensorid", sensorid);
                try
                {
                    // ExecuteScalar returns null when no sensor has this id, and ToString on it
                    // throws into the empty catch, so maccode keeps its initial value.
                    maccode = holdcomm.ExecuteScalar().ToString().Replace('.', '-');
                } catch { }
                holdcomm.Dispose();
                // Add throws on an id still present, which the Remove above prevents. The Open
                // below is outside any try, so a file that cannot be opened raises to the caller.
                sqlconns.Add(sensorid, new SqlCeConnection("Data Source=|DataDirectory|\\Sensor_" + maccode + ".sdf;Password=YOUR_DB_PASSWORD;"));
                SqlCeConnection sqlconn = sqlconns[sensorid];
                sqlconn.Open();
            }
            // On success createSQLData leaves the connection open again, which is why it is closed
            // and removed here.
            Boolean retval = replaceSQLdata(sensorid);
            if (newSensor)
            {
                SqlCeConnection sqlconn = sqlconns[sensorid];
                sqlconn.Close();
                sqlconn.Dispose();
                sqlconns.Remove(sensorid);
            }
            return retval;
        }
        /// <summary>
        /// Requires sqlconns[sensorid] to be open. When readings exist, the live file is moved into
        /// the archive folder under a name built from the MAC and the first and last reading times.
        /// createSQLData then builds a new live file from the template and reopens the same
        /// connection object. Returns false when the move fails or any step inside the outer try
        /// throws. In those cases the live file stays where it was, though the connection may
        /// already be closed.
        /// </summary>
        public static bool replaceSQLdata(int sensorid)
        {
            String maccode = "";
            OleDbCommand holdcomm = new OleDbCommand("SELECT macaddress from sensors where sensorid = @sensorid", globalclass.dbconn);
            holdcomm.Parameters.AddWithValue("@sensorid", sensorid);
            try
            {
                // Dots in the MAC become dashes to match the file names used by addConnection and
                // updateData.
                maccode = holdcomm.ExecuteScalar().ToString().Replace('.', '-');
            } catch { }
            holdcomm.Dispose();
            try
            {
                string folderlocation = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string folderdata = Path.Combine(folderlocation, Config.softwarename);
                //move current file to folder
                //but first get start date for archive
                int dataCount=0;
                // A count failure leaves dataCount at 0, so control takes the empty branch and the
                // file is recreated without archiving anything.
                SqlCeCommand sqlComm = new SqlCeCommand("SELECT count(*) from readings", sqlconns[sensorid]);
                try
                {
                    dataCount = Convert.ToInt32(sqlComm.ExecuteScalar());
                } catch
                {
                }
                if (dataCount > 0)
                {
                    sqlComm = new SqlCeCommand("SELECT min(readingdate) from readings", sqlconns[sensorid]);
                    // min(readingdate) gives the start time for the archive name; with dataCount
                    // above zero the result is not null.
                    DateTime minDate = Convert.ToDateTime(sqlComm.ExecuteScalar());
                    sqlComm.Dispose();
                    //and max date too
                    DateTime maxDate = getMaxDate(minDate, dataCount - 1, sensorid);
                    // The end time comes from getMaxDate with dataCount - 1, the number of sample
                    // periods after the first reading. The connection is closed here because the
                    // database file cannot be moved while it is open.
                    try
                    {
                        sqlconns[sensorid].Close();
                    }
                    catch
                    {
                    }
                    try
                    {
                        // Any older archive with the identical name is removed first, because
                        // File.Move does not overwrite an existing target. The name is Sensor, the
                        // MAC, then day_month_year_hour_minute_second of the first time and then
                        // of the last time. Parts are not zero-padded, so a time of 09:05:07
                        // contributes _9_5_7.
                        File.Delete(folderdata + "\\Sensor" + maccode + "_" + minDate.Day + "_" + minDate.Month + "_" + minDate.Year + "_" + minDate.Hour + "_" + minDate.Minute + "_" + minDate.Second + "_" + maxDate.Day + "_" + maxDate.Month + "_" + maxDate.Year + "_" + maxDate.Hour + "_" + maxDate.Minute + "_" + maxDate.Second + ".sdf");
                    }
                    catch
                    {
                    }
                    try
                    {
                        // The live file is taken from StartupPath. The move throws, and the method
                        // returns false, when the archive folder does not exist or the file is
                        // still in use.
                        File.Move(Application.StartupPath + "\\Sensor_" + maccode + ".sdf", folderdata + "\\Sensor" + maccode + "_" + minDate.Day + "_" + minDate.Month + "_" + minDate.Year + "_" + minDate.Hour + "_" + minDate.Minute + "_" + minDate.Second + "_" + maxDate.Day + "_" + maxDate.Month + "_" + maxDate.Year + "_" + maxDate.Hour + "_" + maxDate.Minute + "_" + maxDate.Second + ".sdf");
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine("Error archiving SQL data " + exc.Message);
                        return false;
                    }
                } else
                {
                    try
                    {
                        // With no readings nothing is archived, but the connection is still closed
                        // so createSQLData can delete and replace the file.
                        sqlconns[sensorid].Close();
                    }
                    catch
                    {
                    }
                }
            } catch (Exception )
            {
                // The readings could not be dated for the archive name, so the live file stays.
                return false;
            }

            // Reached after archiving and for an empty database. A failed move, or readings that
            // cannot be dated, return before it. createSQLData deletes and recreates the live
            // file.
            return createSQLData(sensorid, maccode);
        }
        /// <summary>
        /// Estimates the last reading time as startDate plus noreads sample periods. For example, a
        /// start of 10:00:00 with five readings (noreads 4) and a period of 60 seconds gives
        /// 10:04:00. The sensors row and all readings are read from the sensor's open connection.
        /// When no positive period is found, the stored max(readingdate) is returned instead.
        /// </summary>
        private static DateTime getMaxDate(DateTime startDate, int noreads,int sensorid)
        {
            //calculate via sample period or last reading
            DataTable readingDates = new DataTable();
            DataTable sensorDetails = new DataTable();
            try
            {
                // The first attempt includes sampleperiod. Files from before that column existed
                // make it throw, and the second query repeats it without the column.
                SqlCeDataAdapter sqlda = new SqlCeDataAdapter("SELECT sensorname, tempunit, channel1minalarm, channel1minalarmvalue,channel1maxalarm,channel1maxalarmvalue,channel2minalarm,channel2minalarmvalue,channel2maxalarm,channel2maxalarmvalue,sensortype, sampleperiod from sensors", sqlconns[sensorid]);
                sqlda.Fill(sensorDetails);
                sqlda.Dispose();

                sqlda = new SqlCeDataAdapter("SELECT readingdate, reading1, reading2, audit from readings order by readingdate", sqlconns[sensorid]);
                sqlda.Fill(readingDates);
                sqlda.Dispose();
            }
            catch
            {
                try
                {
                    // Without sampleperiod in sensorDetails, reading dr["sampleperiod"] below
                    // throws and the period is taken from reading gaps instead.
                    SqlCeDataAdapter sqlda = new SqlCeDataAdapter("SELECT sensorname, tempunit, channel1minalarm, channel1minalarmvalue,channel1maxalarm,channel1maxalarmvalue,channel2minalarm,channel2minalarmvalue,channel2maxalarm,channel2maxalarmvalue, sensortype from sensors", sqlconns[sensorid]);
                    sqlda.Fill(sensorDetails);
                    sqlda.Dispose();

                    sqlda = new SqlCeDataAdapter("SELECT readingdate, reading1, reading2, audit from readings order by readingdate", sqlconns[sensorid]);
                    sqlda.Fill(readingDates);
                    sqlda.Dispose();
                }
                catch
                {
                    // If neither query shape works, the stored maximum reading date is returned
                    // directly.
                    SqlCeCommand sqlComm = new SqlCeCommand("SELECT max(readingdate) from readings", sqlconns[sensorid]);
                    //all we can do
                    DateTime lastDate = Convert.ToDateTime(sqlComm.ExecuteScalar());
                    sqlComm.Dispose();
                    return lastDate;
                }
            }
            // Rows[0] requires the sensors table to have a row. When it is empty, the exception
            // reaches replaceSQLdata, whose outer catch returns false.
            DataRow dr = sensorDetails.Rows[0];
            int rowSamplePeriod = 0;

            try
            {
                // A null sampleperiod makes Convert.ToInt32 throw, and so does a missing column;
                // either way the catch derives the period from stored times.
                rowSamplePeriod = Convert.ToInt32(dr["sampleperiod"]);
            }
            catch
            {
                if (readingDates.Rows.Count > 2)
                {
                    // The gap is measured between rows 1 and 2, the second and third readings in
                    // date order, so at least three rows are needed. Times of 10:01:00 and
                    // 10:02:00 give 60. With fewer rows the period stays 0.
                    DateTime firstReading = Convert.ToDateTime(readingDates.Rows[1]["readingdate"]);
                    DateTime secondReading = Convert.ToDateTime(readingDates.Rows[2]["readingdate"]);
                    TimeSpan ts = secondReading - firstReading;
                    rowSamplePeriod = Convert.ToInt32(ts.TotalSeconds);
                }
            }
            // Only a positive period is used; duplicate times give a zero gap and fall through to
            // the stored maximum.
            if (rowSamplePeriod > 0)
            {
                    return startDate.AddSeconds(rowSamplePeriod * noreads);
            }
            else
            {
                SqlCeCommand sqlComm = new SqlCeCommand("SELECT max(readingdate) from readings", sqlconns[sensorid]);
                //all we can do
                DateTime lastDate = Convert.ToDateTime(sqlComm.ExecuteScalar());
                sqlComm.Dispose();
                return lastDate;
            }
        }
        /// <summary>
        /// Builds a fresh live file. It deletes Sensor_&lt;mac&gt;.sdf in StartupPath, copies
        /// blsensor.sdf to that name, opens the registered sqlconns entry and inserts one sensors
        /// row from the central database. The old file must not be held open: a failed delete is
        /// ignored, and File.Copy without overwrite then fails on the existing file and returns
        /// false. Returns false on copy, open or insert failure.
        /// </summary>
        public static bool createSQLData(int sensorid,string maccode)
        {
            //delete old file of same name
            try
            {
                File.Delete(Application.StartupPath + "\\Sensor_" + maccode + ".sdf");
            }
            catch
            {
            }
            //copy blank database
            try
            {
                File.Copy(Application.StartupPath + "\\blsensor.sdf", Application.StartupPath + "\\Sensor_" + maccode + ".sdf");
            } catch (Exception exc)
            {
                Console.WriteLine("Error creating new SQL data " + exc.Message);
                return false;
            }
            try
            {
                // The entry must already be registered and closed. A missing key, or opening an
                // already open connection, throws here and returns false.
                sqlconns[sensorid].Open();
            }
            catch (Exception exc)
            {
                Console.WriteLine("Error opening new SQL data " + exc.Message);
                return false;
            }

            DataTable sensorData = new DataTable();
            //get information from access
            OleDbCommand holdcomm = new OleDbCommand("SELECT sensorname,tempunit,tempminalarm,tempmin,tempmaxalarm,tempmax,humidminalarm,humidmin,humidmaxalarm,humidmax,sensortype,sampleperiod, tempmin_label, tempmax_label, humidmin_label, humidmax_label, ch1name, ch2name from sensors where sensorid = " + sensorid.ToString(), globalclass.dbconn);
            OleDbDataAdapter da = new OleDbDataAdapter(holdcomm);
            da.Fill(sensorData);
            da.Dispose();
            holdcomm.Dispose();
            // Rows[0] throws, outside any try, if the central database has no sensor with this id.
            DataRow dr = sensorData.Rows[0];
            dr.BeginEdit();
            // newAlarms becomes 1 when any of the four label columns is set, and each set label
            // value replaces the matching threshold before insertion. For example, tempmin 5 with
            // tempmin_label 4 inserts 4 as channel1minalarmvalue and newalarms 1. These edits and
            // AcceptChanges touch only this in-memory DataTable; nothing is written back to the
            // central database.
            byte newAlarms = 0;
            if (dr["tempmin_label"] != DBNull.Value)
            {
                newAlarms = 1;
                dr["tempmin"] = dr["tempmin_label"];
            }
            if (dr["tempmax_label"] != DBNull.Value)
            {
                newAlarms = 1;
                dr["tempmax"] = dr["tempmax_label"];
            }
            if (dr["humidmin_label"] != DBNull.Value)
            {
                newAlarms = 1;
                dr["humidmin"] = dr["humidmin_label"];
            }
            if (dr["humidmax_label"] != DBNull.Value)
            {
                newAlarms = 1;
                dr["humidmax"] = dr["humidmax_label"];
            }
            dr.AcceptChanges();
            SqlCeCommand sqlComm = new SqlCeCommand("INSERT INTO sensors(sensorid,sensorname,tempunit,channel1minalarm,channel1minalarmvalue,channel1maxalarm,channel1maxalarmvalue,channel2minalarm,channel2minalarmvalue,channel2maxalarm,channel2maxalarmvalue,sensortype,sampleperiod,newalarms,channel1label,channel2label) VALUES (@sensorid,@sensorname,@tempunit,@channel1minalarm,@channel1minalarmvalue,@channel1maxalarm,@channel1maxalarmvalue,@channel2minalarm,@channel2minalarmvalue,@channel2maxalarm,@channel2maxalarmvalue,@sensortype,@sampleperiod,@newalarms,@channel1label,@channel2label)", sqlconns[sensorid]);
            sqlComm.Parameters.AddWithValue("@sensorid", sensorid);
            sqlComm.Parameters.AddWithValue("@sensorname", dr["sensorname"]);
            sqlComm.Parameters.AddWithValue("@tempunit", dr["tempunit"]);
            sqlComm.Parameters.AddWithValue("@channel1minalarm", dr["tempminalarm"]);
            sqlComm.Parameters.AddWithValue("@channel1minalarmvalue", dr["tempmin"]);
            sqlComm.Parameters.AddWithValue("@channel1maxalarm", dr["tempmaxalarm"]);
            sqlComm.Parameters.AddWithValue("@channel1maxalarmvalue", dr["tempmax"]);
            sqlComm.Parameters.AddWithValue("@channel2minalarm", dr["humidminalarm"]);
            sqlComm.Parameters.AddWithValue("@channel2minalarmvalue", dr["humidmin"]);
            sqlComm.Parameters.AddWithValue("@channel2maxalarm", dr["humidmaxalarm"]);
            sqlComm.Parameters.AddWithValue("@channel2maxalarmvalue", dr["humidmax"]);
            sqlComm.Parameters.AddWithValue("@sensortype", dr["sensortype"]);
            sqlComm.Parameters.AddWithValue("@sampleperiod", dr["sampleperiod"]);
            // With newalarms 1, createCSV prints the thresholds as stored; with 0 it converts
            // non-Celsius thresholds through ctof.
            sqlComm.Parameters.AddWithValue("@newalarms", newAlarms);
            sqlComm.Parameters.AddWithValue("@channel1label", dr["ch1name"]);
            sqlComm.Parameters.AddWithValue("@channel2label", dr["ch2name"]);
            try
            {
                // An insert failure returns false, but the new file stays in place and the
                // connection stays open.
                sqlComm.ExecuteNonQuery();
            } catch (Exception exc)
            {
                sqlComm.Dispose();
                Console.WriteLine("Error creating sensor data " + exc.Message);
                return false;
            }
            sqlComm.Dispose();
            return true;
        }
        /// <summary>
        /// The MAC is looked up first because the file name needs it either way. With newSensor
        /// true, a new unopened connection is swapped in for the id; createSQLData opens it, and it
        /// is closed and removed afterwards. With newSensor false, the existing entry is reused. It
        /// must be closed, because createSQLData replaces its file and opens it.
        /// </summary>
        public static bool createSQLData(int sensorid,Boolean newSensor)
        {
            String maccode = "";
            OleDbCommand holdcomm = new OleDbCommand("SELECT macaddress from sensors where sensorid = @sensorid", globalclass.dbconn);
            holdcomm.Parameters.AddWithValue("@sensorid", sensorid);
            try
            {
                maccode = holdcomm.ExecuteScalar().ToString().Replace('.', '-');
            }
            catch { }
            holdcomm.Dispose();

            if (newSensor)
            {
                try
                {
                    SqlCeConnection conn = sqlconns[sensorid];
                    conn.Close();
                    conn.Dispose();
                }
                catch
                {
                }
                try
                {
                    sqlconns.Remove(sensorid);
                }
                catch
                {
                }
                // The entry is added unopened; createSQLData opens it after copying the template.
                sqlconns.Add(sensorid, new SqlCeConnection("Data Source=|DataDirectory|\\Sensor_" + maccode + ".sdf;Password=YOUR_DB_PASSWORD;"));
            }

            Boolean retval = createSQLData(sensorid, maccode);
            if (newSensor)
            {
                // After a normal return, whether true or false, the temporary entry is closed and
                // removed.
                SqlCeConnection sqlconn = sqlconns[sensorid];
                sqlconn.Close();
                sqlconn.Dispose();
                sqlconns.Remove(sensorid);
            }
            return retval;
        }
        /// <summary>
        /// Nothing is deleted. Every archive in the Documents folder whose path contains
        /// "sensor&lt;mac&gt;" is renamed so that part reads "oldsensor&lt;mac&gt;". Files already
        /// renamed are excluded by the second test, because "oldsensor&lt;mac&gt;" also contains
        /// "sensor&lt;mac&gt;". The new file name is in lower case.
        /// </summary>
        public static bool deleteAllData(int sensorid)
        {
            // A failed MAC lookup returns false before any file is touched.
            try
            {
                String maccode = "";
                OleDbCommand holdcomm = new OleDbCommand("SELECT macaddress from sensors where sensorid = @sensorid", globalclass.dbconn);
                holdcomm.Parameters.AddWithValue("@sensorid", sensorid);
                try
                {
                    maccode = holdcomm.ExecuteScalar().ToString().Replace('.', '-');
                }
                catch
                {
                    return false;
                }
                holdcomm.Dispose();
                string folderlocation = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string folderdata = Path.Combine(folderlocation, Config.softwarename);
                // Only .sdf files directly in the archive folder are considered. If the folder
                // does not exist, GetFiles throws and the outer catch returns false.
                string[] readfiles = Directory.GetFiles(folderdata, "*.sdf", SearchOption.TopDirectoryOnly);
                foreach (String sqlFile in readfiles)
                {
                    // Both tests compare lower-cased text, so the match ignores case. Archive
                    // names written by replaceSQLdata start with Sensor followed directly by the
                    // MAC, which this pattern matches.
                    if (sqlFile.ToLower().Contains("sensor" + maccode.ToLower()) && !sqlFile.ToLower().Contains("oldsensor" + maccode.ToLower()))
                    {
                        try
                        {
                            // Only the file name is lower-cased and rewritten; the directory part
                            // is kept. The first failed rename returns false at once, and files
                            // renamed before it stay renamed.
                            File.Move(sqlFile, Path.Combine(Path.GetDirectoryName(sqlFile), Path.GetFileName(sqlFile).ToLower().Replace("sensor" + maccode.ToLower(), "oldsensor" + maccode.ToLower())));
                        } catch
                        {
                            return false;
                        }
                    }
                }
            } catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Exports one sensor database to comma-separated text beside it, with .sdf replaced by
        /// .txt, and returns that path. Returns an empty string when the database cannot be opened
        /// or read. Sensor settings come from the database's own sensors table, so archives export
        /// without the central database. Exceptions after the read are not caught and reach the
        /// caller, for example when readings is empty and Rows[0] is read.
        /// </summary>
        public static String createCSV(String origfilename)
        {
            SqlCeConnection sqlconn = new SqlCeConnection("Data Source=" + origfilename + ";Password=YOUR_DB_PASSWORD;");
            try
            {
                sqlconn.Open();
            } catch
            {
                sqlconn.Dispose();
                return "";
            }
            DataTable sensorData = new DataTable();
            DataTable readingData = new DataTable();
            String channel1label = "";
            String channel2label = "";

            //get sensor data from file name
            String[] parts = origfilename.Substring(0, origfilename.IndexOf('_')-1).Replace("Sensor","").Split('_');

            // fromOld marks databases whose thresholds go through ctof for non-Celsius sensors.
            // The two oldest query shapes set it, and so does a newalarms value of 0 or one that
            // cannot be read.
            Boolean fromOld = false;
            try
            {
                // Four query shapes are tried, from newest to oldest schema: newalarms with both
                // labels, newalarms alone, sampleperiod alone, and neither. Each failure falls
                // through to the next. Failure of the last disposes the connection and returns an
                // empty string.
                SqlCeDataAdapter sqlda = new SqlCeDataAdapter("SELECT sensorname, tempunit, channel1minalarm, channel1minalarmvalue,channel1maxalarm,channel1maxalarmvalue,channel2minalarm,channel2minalarmvalue,channel2maxalarm,channel2maxalarmvalue,sensortype, sampleperiod, newalarms, channel1label, channel2label from sensors", sqlconn);
                sqlda.Fill(sensorData);
                sqlda.Dispose();

                sqlda = new SqlCeDataAdapter("SELECT readingdate, reading1, reading2, audit from readings order by readingdate", sqlconn);
                sqlda.Fill(readingData);
                sqlda.Dispose();
                // Labels are read only with the newest shape; otherwise both stay empty and the
                // default channel headings are used.
                if (sensorData.Rows[0]["channel1label"] != DBNull.Value)
                {
                    channel1label = sensorData.Rows[0]["channel1label"].ToString();
                }
                if (sensorData.Rows[0]["channel2label"] != DBNull.Value)
                {
                    channel2label = sensorData.Rows[0]["channel2label"].ToString();
                }
            }
            catch
            {
                try
                {
                    SqlCeDataAdapter sqlda = new SqlCeDataAdapter("SELECT sensorname, tempunit, channel1minalarm, channel1minalarmvalue,channel1maxalarm,channel1maxalarmvalue,channel2minalarm,channel2minalarmvalue,channel2maxalarm,channel2maxalarmvalue,sensortype, sampleperiod, newalarms from sensors", sqlconn);
                    sqlda.Fill(sensorData);
                    sqlda.Dispose();

                    sqlda = new SqlCeDataAdapter("SELECT readingdate, reading1, reading2, audit from readings order by readingdate", sqlconn);
                    sqlda.Fill(readingData);
                    sqlda.Dispose();
                }
                catch
                {
                    try
                    {
                        fromOld = true;
                        SqlCeDataAdapter sqlda = new SqlCeDataAdapter("SELECT sensorname, tempunit, channel1minalarm, channel1minalarmvalue,channel1maxalarm,channel1maxalarmvalue,channel2minalarm,channel2minalarmvalue,channel2maxalarm,channel2maxalarmvalue, sensortype,sampleperiod from sensors", sqlconn);
                        sqlda.Fill(sensorData);
                        sqlda.Dispose();

                        sqlda = new SqlCeDataAdapter("SELECT readingdate, reading1, reading2, audit from readings order by readingdate", sqlconn);
                        sqlda.Fill(readingData);
                        sqlda.Dispose();
                    }
                    catch
                    {
                        try
                        {
                            fromOld = true;
                            SqlCeDataAdapter sqlda = new SqlCeDataAdapter("SELECT sensorname, tempunit, channel1minalarm, channel1minalarmvalue,channel1maxalarm,channel1maxalarmvalue,channel2minalarm,channel2minalarmvalue,channel2maxalarm,channel2maxalarmvalue, sensortype from sensors", sqlconn);
                            sqlda.Fill(sensorData);
                            sqlda.Dispose();

                            sqlda = new SqlCeDataAdapter("SELECT readingdate, reading1, reading2, audit from readings order by readingdate", sqlconn);
                            sqlda.Fill(readingData);
                            sqlda.Dispose();
                        } catch
                        {
                            sqlconn.Dispose();
                            return "";
                        }
                    }
                }
            }

            sqlconn.Close();
            sqlconn.Dispose();

            //create blank file for writing
            TextWriter txt;
            // Encoding.Default is the system ANSI code page, which decides how the degree sign in
            // the header is encoded. The false argument overwrites any earlier export of the same
            // name.
            txt = new StreamWriter(origfilename.Replace(".sdf", ".txt"), false, System.Text.Encoding.Default);
            //header
            DataRow dr = sensorData.Rows[0];
            // A database with the newalarms column still counts as old when the flag is 0.
            // Convert.ToByte on a null flag throws, which also counts as old.
            if (!fromOld)
            {
                try
                {
                    if (Convert.ToByte(dr["newalarms"]) == 0)
                    {
                        fromOld = true;
                    }
                }
                catch
                {
                    fromOld = true;
                }
            }
            // The header opens with the sensor name over the row-number column, then Time. A
            // channel column is added only when the first reading row has a value for that
            // channel, so that row decides the column layout for the whole export.
            string header = dr["sensorname"] + ",Time,";
            string tempmax = "";
            string tempmin = "";
            string humidmax = "";
            string humidmin = "";

            int rowSamplePeriod = 0;
            try
            {
                // The period is worked out as in getMaxDate: from the sensors row, else from the
                // gap between the second and third readings. Here it is used only to restamp the
                // second row.
                rowSamplePeriod = Convert.ToInt32(dr["sampleperiod"]);
            }
            catch { 
                if (readingData.Rows.Count>2) {
                    DateTime firstReading = Convert.ToDateTime(readingData.Rows[1]["readingdate"]);
                    DateTime secondReading = Convert.ToDateTime(readingData.Rows[2]["readingdate"]);
                    TimeSpan ts = secondReading - firstReading;
                    rowSamplePeriod = Convert.ToInt32(ts.TotalSeconds);
                }
            }
            if (readingData.Rows[0]["reading1"] != DBNull.Value)
            {
                // A tempunit of "1" selects °C headings and stored values. Any other value,
                // including null, which ToString turns into an empty string, gives °F and runs
                // values through globalclass.ctof.
                if (dr["tempunit"].ToString() == "1")
                {
                    if (channel1label != "")
                    {
                        header += channel1label + " (°C),";
                    }
                    else
                    {
                        header += "Temperature(°C),";
                    }
                }
                else
                {
                    if (channel1label != "")
                    {
                        header += channel1label + " (°F),";
                    }
                    else
                    {
                        header += "Temperature(°F),";
                    }
                }
            }
            // The threshold is worked out once and repeated on every row that has reading1. It
            // goes through ctof only for a non-Celsius sensor whose database counts as old;
            // otherwise the stored value is printed.
            if (Convert.ToByte(dr["channel1maxalarm"]) != 0 && readingData.Rows[0]["reading1"] != DBNull.Value)
            {
                header += "High Alarm,";
                if (dr["tempunit"].ToString() != "1" && fromOld != false)
                {
                    // Replace turns any comma the current culture writes as the decimal mark into
                    // a point, so the value does not split the CSV field.
                    tempmax = globalclass.ctof(Convert.ToDouble(dr["channel1maxalarmvalue"], CultureInfo.InvariantCulture)).ToString().Replace(",", ".");
                }
                else
                {
                    tempmax = dr["channel1maxalarmvalue"].ToString().Replace(",", ".");
                }
            }
            if (Convert.ToByte(dr["channel1minalarm"]) != 0 && readingData.Rows[0]["reading1"] != DBNull.Value)
            {
                header += "Low Alarm,";
                if (dr["tempunit"].ToString() != "1" && fromOld != false)
                {
                    tempmin = globalclass.ctof(Convert.ToDouble(dr["channel1minalarmvalue"], CultureInfo.InvariantCulture)).ToString().Replace(",", ".");
                }
                else
                {
                    tempmin = dr["channel1minalarmvalue"].ToString().Replace(",", ".");
                }
            }
            // The th, th+, thp and thp+ types get a humidity column here and a dew point column at
            // the end. The dtc type and any type containing dtp get a second temperature column
            // instead.
            if (dr["sensortype"].ToString().ToLower() == "el-wifi-th" || dr["sensortype"].ToString().ToLower() == "el-wifi-th+" || dr["sensortype"].ToString().ToLower() == "el-wifi-thp" || dr["sensortype"].ToString().ToLower() == "el-wifi-thp+")
            {
                header += "Humidity(%rh),";
            }
            else if (dr["sensortype"].ToString().ToLower() == "el-wifi-dtc" || dr["sensortype"].ToString().ToLower().Contains("dtp"))
            {
                if (readingData.Rows[0]["reading2"] != DBNull.Value)
                {
                    if (dr["tempunit"].ToString() == "1")
                    {
                        if (channel2label != "")
                        {
                            header += channel2label + " (°C),";
                        }
                        else
                        {
                            header += "Temperature 2 (°C),";
                        }
                    }
                    else
                    {
                        if (channel2label != "")
                        {
                            header += channel2label + " (°F),";
                        }
                        else
                        {
                            header += "Temperature 2 (°F),";
                        }
                    }
                }
            }
            // For the second-temperature types, channel 2 thresholds follow the same conversion
            // rule as channel 1. For every other type they are printed as stored under rh
            // headings.
            if (Convert.ToByte(dr["channel2maxalarm"]) != 0 && readingData.Rows[0]["reading2"] != DBNull.Value)
            {
                if (dr["sensortype"].ToString().ToLower() == "el-wifi-dtc" || dr["sensortype"].ToString().ToLower().Contains("dtp"))
                {
                    header += "High Alarm,";
                    if (dr["tempunit"].ToString() != "1" && fromOld != false)
                    {
                        humidmax = globalclass.ctof(Convert.ToDouble(dr["channel2maxalarmvalue"], CultureInfo.InvariantCulture)).ToString().Replace(",", ".");
                    }
                    else
                    {
                        humidmax = dr["channel2maxalarmvalue"].ToString().Replace(",", ".");
                    }
                }
                else
                {
                    header += "High Alarm rh,";
                    humidmax = dr["channel2maxalarmvalue"].ToString().Replace(",", ".");
                }
            }
            if (Convert.ToByte(dr["channel2minalarm"]) != 0 && readingData.Rows[0]["reading2"] != DBNull.Value)
            {
                if (dr["sensortype"].ToString().ToLower() == "el-wifi-dtc" || dr["sensortype"].ToString().ToLower().Contains("dtp"))
                {
                    header += "Low Alarm,";
                    if (dr["tempunit"].ToString() != "1" && fromOld != false)
                    {
                        humidmin = globalclass.ctof(Convert.ToDouble(dr["channel2minalarmvalue"], CultureInfo.InvariantCulture)).ToString().Replace(",", ".");
                    }
                    else
                    {
                        humidmin = dr["channel2minalarmvalue"].ToString().Replace(",", ".");
                    }
                }
                else
                {
                    header += "Low Alarm rh,";
                    humidmin = dr["channel2minalarmvalue"].ToString().Replace(",", ".");
                }
            }
            if (dr["sensortype"].ToString().ToLower() == "el-wifi-th" || dr["sensortype"].ToString().ToLower() == "el-wifi-th+" || dr["sensortype"].ToString().ToLower() == "el-wifi-thp" || dr["sensortype"].ToString().ToLower() == "el-wifi-thp+")
            {
                if (dr["tempunit"].ToString() == "1")
                {
                    header += "Dew Point(°C)";
                }
                else
                {
                    header += "Dew Point(°F)";
                }
            }

            // Makes sure a comma separates the last channel column from Event; the humidity branch
            // ends with the dew point heading, which has no comma.
            if (header.Substring(header.Length - 1, 1) != ",")
            {
                header += ",";
            }
            header += "Event";

            if (header.Substring(header.Length - 1, 1) == ",")
            {
                header = header.Substring(0, header.Length - 1);
            }
            // Row numbers start at 1 and fill the first column under the sensor name.
            int counter = 0;
            txt.WriteLine(header);
            DateTime olddate=new DateTime();
            foreach (DataRow thisrow in readingData.Rows)
            {
                counter++;
                string rowstring = counter.ToString();
                DateTime thisdate;
                // With a positive period only the second row's time is replaced. It is shown as
                // the first row's time plus the period, so 10:00:00 and 300 seconds give 10:05:00
                // whatever was stored. Every other row, and every row when there is no period,
                // uses its stored time.
                if (rowSamplePeriod > 0)
                {
                    if (counter == 1)
                    {
                        olddate = Convert.ToDateTime(thisrow["readingdate"]);
                        thisdate = Convert.ToDateTime(thisrow["readingdate"]);
                    }
                    else if (counter == 2)
                    {
                        thisdate = olddate.AddSeconds(rowSamplePeriod);
                    }
                    else
                    {
                        thisdate = Convert.ToDateTime(thisrow["readingdate"]);
                    }
                } else
                {
                    thisdate = Convert.ToDateTime(thisrow["readingdate"]);
                }
                // The time is written as dd/MM/yyyy HH:mm:ss by padding each part to two digits,
                // independent of the current culture.
                rowstring += "," + thisdate.Day.ToString().PadLeft(2, '0') + "/" + thisdate.Month.ToString().PadLeft(2, '0') + "/" + thisdate.Year.ToString() + " " + thisdate.Hour.ToString().PadLeft(2, '0') + ":" + thisdate.Minute.ToString().PadLeft(2, '0') + ":" + thisdate.Second.ToString().PadLeft(2, '0') + ",";
                if (thisrow["reading1"] != DBNull.Value)
                {
                    // On the Fahrenheit path, types containing + print reading1 to two decimals
                    // and others to one. On the Celsius path the stored value's text is written,
                    // with commas turned into points.
                    if (dr["sensortype"].ToString().Contains("+"))
                    {
                        if (dr["tempunit"].ToString() == "1")
                        {
                            rowstring += string.Format("{0:0.00}", thisrow["reading1"].ToString().Replace(",", ".")) + ",";
                        }
                        else
                        {
                            rowstring += string.Format("{0:0.00}", globalclass.ctof(Convert.ToDouble(thisrow["reading1"], CultureInfo.InvariantCulture))).Replace(",", ".") + ",";
                        }
                    }
                    else
                    {
                        if (dr["tempunit"].ToString() == "1")
                        {
                            rowstring += string.Format("{0:0.0}", thisrow["reading1"].ToString().Replace(",", ".")) + ",";
                        }
                        else
                        {
                            rowstring += string.Format("{0:0.0}", globalclass.ctof(Convert.ToDouble(thisrow["reading1"], CultureInfo.InvariantCulture))).Replace(",", ".") + ",";
                        }
                    }
                }
                // Threshold cells appear only on rows that have reading1, matching the header's
                // test on the first row.
                if (Convert.ToByte(dr["channel1maxalarm"]) != 0 && thisrow["reading1"] != DBNull.Value)
                {
                    rowstring += tempmax + ",";
                }
                if (Convert.ToByte(dr["channel1minalarm"]) != 0 && thisrow["reading1"] != DBNull.Value)
                {
                    rowstring += tempmin + ",";
                }
                // Formatting depends on the exact type. The th and thp types print the stored
                // value, and so do the + variants. The dtc and dtp types convert for Fahrenheit
                // with one decimal, and dtp+ with two. A reading2 from any other type writes no
                // cell.
                if (thisrow["reading2"] != DBNull.Value)
                {
                    if (dr["sensortype"].ToString().ToLower() == "el-wifi-th" || dr["sensortype"].ToString().ToLower() == "el-wifi-thp")
                    {
                        rowstring += string.Format("{0:0.0}", thisrow["reading2"].ToString().Replace(",", ".")) + ",";
                    } else if (dr["sensortype"].ToString().ToLower() == "el-wifi-th+" || dr["sensortype"].ToString().ToLower() == "el-wifi-thp+")
                    {
                        rowstring += string.Format("{0:0.00}", thisrow["reading2"].ToString().Replace(",", ".")) + ",";
                    }
                    else if (dr["sensortype"].ToString().ToLower() == "el-wifi-dtc" || dr["sensortype"].ToString().ToLower() == "el-wifi-dtp")
                    {
                        if (dr["tempunit"].ToString() == "1")
                        {
                            rowstring += string.Format("{0:0.0}", thisrow["reading2"].ToString().Replace(",", ".")) + ",";
                        }
                        else
                        {
                            rowstring += string.Format("{0:0.0}", globalclass.ctof(Convert.ToDouble(thisrow["reading2"], CultureInfo.InvariantCulture))).Replace(",", ".") + ",";
                        }
                    }
                    else if (dr["sensortype"].ToString().ToLower() == "el-wifi-dtp+")
                    {
                        if (dr["tempunit"].ToString() == "1")
                        {
                            rowstring += string.Format("{0:0.00}", thisrow["reading2"].ToString().Replace(",", ".")) + ",";
                        }
                        else
                        {
                            rowstring += string.Format("{0:0.00}", globalclass.ctof(Convert.ToDouble(thisrow["reading2"], CultureInfo.InvariantCulture))).Replace(",", ".") + ",";
                        }
                    }
                }
                if (Convert.ToByte(dr["channel2maxalarm"]) != 0 && thisrow["reading2"] != DBNull.Value)
                {
                    rowstring += humidmax + ",";
                }
                if (Convert.ToByte(dr["channel2minalarm"]) != 0 && thisrow["reading2"] != DBNull.Value)
                {
                    rowstring += humidmin + ",";
                }
                // A row missing either reading has no dew point.
                if ((dr["sensortype"].ToString().ToLower() == "el-wifi-th" || dr["sensortype"].ToString().ToLower() == "el-wifi-th+" || dr["sensortype"].ToString().ToLower() == "el-wifi-thp" || dr["sensortype"].ToString().ToLower() == "el-wifi-thp+") && thisrow["reading1"] != DBNull.Value && thisrow["reading2"] != DBNull.Value)
                {
                    // Dew point comes from a log10 form of the Magnus formula, with reading1 as
                    // temperature and reading2 as relative humidity. For 20 and 50: tmpdp =
                    // 0.66077 + 150/257.3 + (1.69897 - 2) ≈ 0.9427. Then dp = (0.66077 - 0.9427) ×
                    // 237.3 / (0.9427 - 8.16077) ≈ 9.27. A humidity of 0 makes Log10 return
                    // negative infinity.
                    double tmpdp = 0.66077 + ((7.5 * Convert.ToDouble(thisrow["reading1"], CultureInfo.InvariantCulture)) / (237.3 + Convert.ToDouble(thisrow["reading1"], CultureInfo.InvariantCulture)) + (Math.Log10(Convert.ToDouble(thisrow["reading2"], CultureInfo.InvariantCulture)) - 2));
                    double dp = ((0.66077 - tmpdp) * 237.3) / (tmpdp - 8.16077);
                    // Types containing + print the dew point to one decimal, other types to two.
                    if (dr["sensortype"].ToString().Contains("+"))
                    {
                        if (dr["tempunit"].ToString() == "1")
                        {
                            rowstring += string.Format("{0:0.0}", dp).Replace(",", ".") + ",";
                        }
                        else
                        {
                            rowstring += string.Format("{0:0.0}", globalclass.ctof(dp)).Replace(",", ".") + ",";
                        }
                    }
                    else
                    {
                        if (dr["tempunit"].ToString() == "1")
                        {
                            rowstring += string.Format("{0:0.00}", dp).Replace(",", ".") + ",";
                        }
                        else
                        {
                            rowstring += string.Format("{0:0.00}", globalclass.ctof(dp)).Replace(",", ".") + ",";
                        }
                    }
                }
                // Every field, including audit, is followed by a comma. The Substring removes the
                // one after audit, so the row has no trailing comma.
                rowstring += thisrow["audit"].ToString() + ",";
                rowstring = rowstring.Substring(0, rowstring.Length - 1);
                txt.WriteLine(rowstring);
            }
            // The writer is closed on this path; the returned path names the text file beside the
            // source.
            txt.Close();
            return origfilename.Replace(".sdf", ".txt");
        }
        /// <summary>
        /// Runs a statement on the sensor's registered connection, which must already be open.
        /// Names and values are paired by index, so paramvals needs at least as many entries as
        /// paramnames; a shorter list throws before the try. Only execution errors are caught,
        /// logged to the console and turned into false.
        /// </summary>
        public static bool executeNonQuery(String sqlComm,String[] paramnames, ArrayList paramvals,int sensorid)
        {
            SqlCeCommand command = new SqlCeCommand(sqlComm, sqlconns[sensorid]);
            for (int i = 0; i < paramnames.Length; i++)
            {
                command.Parameters.AddWithValue(paramnames[i], paramvals[i]);
            }
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception exc)
            {
                Console.WriteLine("Error executing statement (non query) " + exc.Message);
                command.Dispose();
                return false;
            }
            command.Dispose();
            return true;
        }
        /// <summary>
        /// For an unregistered id the indexer throws into the empty catch, and Dictionary.Remove
        /// returns false without throwing, so this returns true in every case.
        /// </summary>
        public static bool closeConnection(int sensorid)
        {
            try
            {
                SqlCeConnection sqlconn = sqlconns[sensorid];
                sqlconn.Close();
                sqlconn.Dispose();
            }
            catch
            {
            }
            sqlconns.Remove(sensorid);
            return true;
        }
        /// <summary>
        /// One connection per sensor id, shared by every method that works on a live sensor file.
        /// Add throws on a duplicate id, so addConnection needs the id absent; closeConnection and
        /// the newSensor overloads clear it.
        /// </summary>
        public static Dictionary<int, SqlCeConnection> sqlconns = new Dictionary<int, SqlCeConnection>();
        /// <summary>
        /// Registers and opens the sensor's live file. If opening fails, createSQLData tries to
        /// delete Sensor_&lt;mac&gt;.sdf in StartupPath, copies the template and opens the same
        /// entry. An unreadable file is thus replaced by an empty one seeded from the central
        /// database. Only if that also fails is the entry removed and false returned. The logged
        /// MAC has its dashes turned back into dots.
        /// </summary>
        public static bool addConnection(int sensorid, String maccode)
        {
            sqlconns.Add(sensorid, new SqlCeConnection("Data Source=|DataDirectory|\\Sensor_" + maccode + ".sdf;Password=YOUR_DB_PASSWORD;"));
           try
            {
                SqlCeConnection sqlconn = sqlconns[sensorid];
                sqlconn.Open();
            }
            catch (Exception exc)
            {
                if (!createSQLData(sensorid, maccode))
                {
                    sqlconns.Remove(sensorid);
                    Console.WriteLine("Unable to open SQL data file " + exc.Message + ", sensorid: " + sensorid + ", mac: " + maccode.Replace("-", "."));
                    return false;
                }
                return true;
            }
            return true;
        }
        /// <summary>
        /// Returns the number of readings rows in the file at any path. Returns -1 when the
        /// connection cannot be built or opened, and 0 when the count query fails. It uses its own
        /// connection, not an entry in sqlconns.
        /// </summary>
        public static int countReadings(String filename)
        {
            SqlCeConnection oldsqlconn = null;
            Boolean isConOpen = false;
            try
            {
                oldsqlconn = new SqlCeConnection("Data Source=" + filename + ";Password=YOUR_DB_PASSWORD;");
            } catch
            {
                return -1;
            }
            try
            {
                oldsqlconn.Open();
                isConOpen = true;
            }
            catch
            {
                return -1;
            }
            if (isConOpen)
            {
                SqlCeCommand sqlComm = new SqlCeCommand("SELECT count(*) from readings", oldsqlconn);
                int counter = 0;
                try
                {
                    counter = Convert.ToInt32(sqlComm.ExecuteScalar());
                }
                catch
                {
                }
                sqlComm.Dispose();
                oldsqlconn.Close();
                oldsqlconn.Dispose();
                return counter;
            }
            return -1;
        }
        /// <summary>
        /// Unlike the other file helpers, filename goes into the connection string without a Data
        /// Source= prefix, so the caller supplies that part. Copies the newest reading, the highest
        /// readingid, into newdr: column 4 its date, 2 reading1, 3 reading2 as an int, and 6
        /// samplestart. Column 5 is copied from dr when set. An empty readings table leaves newdr
        /// unchanged. Errors are not caught.
        /// </summary>
        public static void getSensorInfo(String filename, ref DataRow newdr, DataRow dr)
        {
            SqlCeConnection oldsqlconn = new SqlCeConnection(filename + ";Password=YOUR_DB_PASSWORD;");
            oldsqlconn.Open();
            //use reader
            SqlCeCommand sqlComm = new SqlCeCommand("select top (1) readingdate, reading1, reading2, samplestart from readings order by readingid desc", oldsqlconn);
            SqlCeDataReader sqlreader = sqlComm.ExecuteReader();
            while (sqlreader.Read())
            {
                newdr[4] = sqlreader.GetDateTime(0);
                if (dr[5] != DBNull.Value)
                {
                    newdr[5] = Convert.ToDateTime(dr[5]);
                }
                if (sqlreader[1] != DBNull.Value)
                {
                    newdr[2] = sqlreader.GetFloat(1);
                }
                if (sqlreader[2] != DBNull.Value)
                {
                    // Convert.ToInt32 on a float rounds to the nearest integer with ties to even,
                    // so 45.5 becomes 46 and 44.5 becomes 44.
                    newdr[3] = Convert.ToInt32(sqlreader.GetFloat(2));
                }
                // samplestart is read with GetInt32, so a null value there throws.
                newdr[6] = sqlreader.GetInt32(3);
            }
            sqlreader.Close();
            sqlreader.Dispose();
            sqlComm.Dispose();
            oldsqlconn.Close();
            oldsqlconn.Dispose();
        }
        /// <summary>
        /// Runs the caller's scalar query against any file and returns the result as a DateTime, or
        /// default(DateTime) on any failure. A null result, such as max(readingdate) on an empty
        /// table, makes Convert.ToDateTime throw and so also yields the default.
        /// </summary>
        public static DateTime getDate(String sqlcomm, String filename)
        {
            SqlCeConnection oldsqlconn = null;
            Boolean isConOpen = false;
            try
            {
                oldsqlconn = new SqlCeConnection("Data Source=" + filename + ";Password=YOUR_DB_PASSWORD;");
            }
            catch
            {
                return new DateTime();
            }
            try
            {
                oldsqlconn.Open();
                isConOpen = true;
            }
            catch
            {
                return new DateTime();
            }
            if (isConOpen)
            {
                DateTime retdate = new DateTime();
                SqlCeCommand sqlComm = new SqlCeCommand(sqlcomm, oldsqlconn);
                try
                {
                    retdate = Convert.ToDateTime(sqlComm.ExecuteScalar());
                }
                catch
                {
                    oldsqlconn.Close();
                    return new DateTime();
                }
                sqlComm.Dispose();
                oldsqlconn.Close();
                return retdate;
            }
            return new DateTime();
        }
        /// <summary>
        /// Ensures the sensor's open file has a sensors row. A count above zero returns true at
        /// once, and a failed count returns false. Otherwise a row with the thirteen listed columns
        /// is copied from the central database. newalarms takes its column default, 0 in files
        /// upgraded by updateData, and the label thresholds that createSQLData applies are not used
        /// here.
        /// </summary>
        public static bool checkSensorTab(int sensorid)
        {
            short rows = -1;
            SqlCeCommand sqlComm = new SqlCeCommand("SELECT count(*) from sensors", sqlconns[sensorid]);
            try
            {
                // Convert.ToInt16 throws above 32767 rows; that overflow is caught and returns
                // false like any other count error.
                rows = Convert.ToInt16(sqlComm.ExecuteScalar());
            }
            catch { 
                return false;
            }
            if (rows > 0)
            {
                return true;
            }
            DataTable sensorData = new DataTable();
            //get information from access
            OleDbCommand holdcomm = new OleDbCommand("SELECT sensorname,tempunit,tempminalarm,tempmin,tempmaxalarm,tempmax,humidminalarm,humidmin,humidmaxalarm,humidmax,sensortype,sampleperiod from sensors where sensorid = "+sensorid.ToString(), globalclass.dbconn);
            OleDbDataAdapter da = new OleDbDataAdapter(holdcomm);
            da.Fill(sensorData);
            da.Dispose();
            holdcomm.Dispose();
            // Rows[0] throws, outside any try, if the central database has no sensor with this id.
            DataRow dr = sensorData.Rows[0];
            sqlComm = new SqlCeCommand("INSERT INTO sensors(sensorid,sensorname,tempunit,channel1minalarm,channel1minalarmvalue,channel1maxalarm,channel1maxalarmvalue,channel2minalarm,channel2minalarmvalue,channel2maxalarm,channel2maxalarmvalue,sensortype,sampleperiod) VALUES (@sensorid,@sensorname,@tempunit,@channel1minalarm,@channel1minalarmvalue,@channel1maxalarm,@channel1maxalarmvalue,@channel2minalarm,@channel2minalarmvalue,@channel2maxalarm,@channel2maxalarmvalue,@sensortype,@sampleperiod)", sqlconns[sensorid]);
            sqlComm.Parameters.AddWithValue("@sensorid", sensorid);
            sqlComm.Parameters.AddWithValue("@sensorname", dr["sensorname"]);
            sqlComm.Parameters.AddWithValue("@tempunit", dr["tempunit"]);
            sqlComm.Parameters.AddWithValue("@channel1minalarm", dr["tempminalarm"]);
            sqlComm.Parameters.AddWithValue("@channel1minalarmvalue", dr["tempmin"]);
            sqlComm.Parameters.AddWithValue("@channel1maxalarm", dr["tempmaxalarm"]);
            sqlComm.Parameters.AddWithValue("@channel1maxalarmvalue", dr["tempmax"]);
            sqlComm.Parameters.AddWithValue("@channel2minalarm", dr["humidminalarm"]);
            sqlComm.Parameters.AddWithValue("@channel2minalarmvalue", dr["humidmin"]);
            sqlComm.Parameters.AddWithValue("@channel2maxalarm", dr["humidmaxalarm"]);
            sqlComm.Parameters.AddWithValue("@channel2maxalarmvalue", dr["humidmax"]);
            sqlComm.Parameters.AddWithValue("@sensortype", dr["sensortype"]);
            sqlComm.Parameters.AddWithValue("@sampleperiod", dr["sampleperiod"]);
            try
            {
                sqlComm.ExecuteNonQuery();
            } catch (Exception exc)
            {
                sqlComm.Dispose();
                Console.WriteLine("Error creating sensor data " + exc.Message);
                return false;
            }
            sqlComm.Dispose();
            return true;
        }
    }
}
