/*
 * Drives globalclass over the fixture's fresh main database and sensor 1, through both its
 * text-file branch (useSQL false) and its per-sensor database branch. WriteData fills the data
 * file beside the program with the blank header and three readings a minute apart, whose fourth
 * field runs 0, 1, 2. The export, clearing, rebuild and connection tests all start from that file.
 * Results are read back through UserFiles, which sorts names ordinally, so expected arrays follow
 * that order.
 */
using System;
using System.IO;
using System.Windows.Forms;
using WiFi_TH;
using Xunit;

namespace WiFi_TH.Tests
{
    /// <summary>
    /// Export, clearing, archiving and data files, through globalclass over the main database.
    /// </summary>
    public class GlobalClassTests : ProgramFixture
    {
        /// <summary>
        /// Header of every export: the sensor name and the MAC written with colons, then the time
        /// column; the remaining columns depend on the sensor type and unit.
        /// </summary>
        const string Heading = "Lab 98:8B:AD:01:02:03,Time,";
        /// <summary>
        /// Export base name: sensor id 1, then day, month, year, hour, minute and second of the
        /// first reading and then of the last, with no zero padding (09:07:03 becomes 9_7_3).
        /// </summary>
        const string Name = "sensor1_5_3_2026_9_7_3_5_3_2026_9_9_3";
        /// <summary>
        /// Clearing and createData reset the data file to exactly this text.
        /// </summary>
        static readonly string Blank = File.ReadAllText(Path.Combine(Application.StartupPath, "blsensor.wdf"));

        /// <summary>
        /// event1 is appended to the first reading only; the other rows end with an empty event
        /// field.
        /// </summary>
        static void WriteData(string event1 = "")
        {
            File.WriteAllText(DataFile, Blank + "2026-03-05 09:07:03,20.5,50,0,0," + event1 + "\n2026-03-05 09:08:03,21,60,1,0,\n2026-03-05 09:09:03,4.5,-18,2,0,\n");
        }

        [Fact]
        public void CreateCSVExportsTheDataFileNamedByItsDates()
        {
            WriteData();

            // With all three flags false, the data file is left as it is and the names carry no
            // _current suffix.
            Assert.True(globalclass.createCSV(1, false, false, false));

            // Both a readable .txt export and a verbatim copy of the data file, prefixed
            // sensordata, land in the user folder.
            Assert.Equal(new[] { "sensor1_5_3_2026_9_7_3_5_3_2026_9_9_3.txt", "sensordata1_5_3_2026_9_7_3_5_3_2026_9_9_3.wdf" }, UserFiles());
            Assert.Equal(File.ReadAllText(DataFile), File.ReadAllText(Path.Combine(UserPath, "sensordata1_5_3_2026_9_7_3_5_3_2026_9_9_3.wdf")));
            string[] lines = File.ReadAllLines(Path.Combine(UserPath, Name + ".txt"));
            Assert.Equal(Heading + "Temperature (°C),High Alarm,Low Alarm,Humidity(%rh),High Alarm rh,Low Alarm rh,Dew Point(°C)", lines[0]);
            // The second row's time is the first plus the sample period.
            Assert.Equal("1,05/03/2026 09:07:03,20.5,30,10,50,80,20,9.73", lines[1]);
            Assert.Equal("2,05/03/2026 09:08:03,21,30,10,60,80,20,12.94", lines[2]);
            // A heading plus one row per reading: three readings give four lines.
            Assert.Equal(4, lines.Length);
        }

        [Fact]
        public void CreateCSVConvertsRawLimitsToFahrenheitAndAddsEvents()
        {
            // tempunit 2 selects Fahrenheit, and audit 1 adds the Event column.
            Sql(MainDb, "UPDATE sensors SET tempunit = 2, audit = 1 WHERE sensorid = 1");
            WriteData("Door");

            globalclass.createCSV(1, false, false, false);

            string[] lines = File.ReadAllLines(Path.Combine(UserPath, Name + ".txt"));
            Assert.Equal(Heading + "Temperature (°F),High Alarm,Low Alarm,Humidity(%rh),High Alarm rh,Low Alarm rh,Dew Point(°F),Event", lines[0]);
            // 20.5 °C becomes 20.5 × 1.8 + 32 = 68.9, and the stored limits 30 and 10 become 86
            // and 50; humidity and its limits are left unconverted.
            Assert.Equal("1,05/03/2026 09:07:03,68.9,86,50,50,80,20,49.50,Door", lines[1]);
        }

        [Fact]
        public void CreateCSVKeepsLabelledLimitsForTwoTemperatures()
        {
            // EL-WIFI-DTC has two temperature channels named by ch1name and ch2name; label limits
            // are set on both so they can be told apart from the unlabelled 30, 10, 80 and 20.
            Sql(MainDb, "UPDATE sensors SET tempunit = 2, sensortype = 'EL-WIFI-DTC', tempmax_label = 25, tempmin_label = 5, humidmax_label = -10, humidmin_label = -25, ch1name = 'Fridge', ch2name = 'Freezer' WHERE sensorid = 1");
            WriteData();

            globalclass.createCSV(1, false, false, false);

            string[] lines = File.ReadAllLines(Path.Combine(UserPath, Name + ".txt"));
            Assert.Equal(Heading + "Fridge (°F),High Alarm,Low Alarm,Freezer (°F),High Alarm,Low Alarm", lines[0]);
            // In the third reading, 4.5 °C gives 40.1 °F and -18 °C gives -0.4 °F, but the labels
            // 25, 5, -10 and -25 come out as stored; no humidity or dew point columns appear.
            Assert.Equal("3,05/03/2026 09:09:03,40.1,25,5,-0.4,-10,-25", lines[3]);
        }

        [Fact]
        public void CreateCSVOfTheCurrentDataClearsAndArchivesIt()
        {
            globalclass.useSQL = false;
            WriteData();
            // Sensor 10's name begins with the same text as sensor 1's, so this checks that
            // matching stops at the id.
            string other = "sensor10_1_1_2026_9_0_0_1_1_2026_9_5_0_current.txt";
            File.WriteAllText(Path.Combine(UserPath, other), "");

            // Text-file mode with every flag true: the export takes a _current suffix, is archived
            // with an old prefix, and the data file is reset.
            Assert.True(globalclass.createCSV(1, true, true, true));

            // Sensor 10's export is neither deleted nor archived.
            Assert.Equal(new[] { "old" + Name + "_current.txt", other, "sensordata1_5_3_2026_9_7_3_5_3_2026_9_9_3_current.wdf" }, UserFiles());
            // Cleared back to the header alone.
            Assert.Equal(Blank, File.ReadAllText(DataFile));
        }

        [Fact]
        public void CreateCSVWithCheck0SkipsTheExportWhenTheLastReadingIsNumber0()
        {
            WriteData();
            // The fifth argument turns on the check; the last reading's fourth field is 2 here, so
            // the export still writes its two files.
            Assert.True(globalclass.createCSV(1, false, false, false, true));
            Assert.Equal(2, UserFiles().Length);

            // The new last reading has 0 in that field.
            File.AppendAllText(DataFile, "2026-03-05 09:10:03,4.5,-18,0,0,\n");
            // The folder is emptied so that any output from the second call would show.
            Directory.Delete(UserPath, true);
            Directory.CreateDirectory(UserPath);
            // The call reports true although nothing is written.
            Assert.True(globalclass.createCSV(1, false, false, false, true));
            Assert.Empty(UserFiles());
        }

        [Fact]
        public void DeleteDataArchivesTheSensorsDatabase()
        {
            // Creates the sensor's live database from the main database before readings go in.
            sqlBits.createSQLData(1, true);
            Sql(LiveFile, "INSERT INTO readings (readingdate, reading1, reading2, samplestart) VALUES ('2026-01-01 10:00:00', 20, 50, 0)");
            Sql(LiveFile, "INSERT INTO readings (readingdate, reading1, reading2, samplestart) VALUES ('2026-01-01 10:01:00', 20, 50, 0)");

            // The archive name runs from the first reading at 10:00:00 to the last at 10:01:00,
            // with the MAC in dashed form, beside a .txt export.
            Assert.True(globalclass.deleteData(1));

            Assert.Equal(new[] { "Sensor" + MacCode + "_1_1_2026_10_0_0_1_1_2026_10_1_0.sdf", "Sensor" + MacCode + "_1_1_2026_10_0_0_1_1_2026_10_1_0.txt" }, UserFiles());
            // The live database is removed, not emptied.
            Assert.False(File.Exists(LiveFile));
        }

        [Fact]
        public void DeleteDataOfTheTextFileExportsItFirst()
        {
            globalclass.useSQL = false;
            WriteData();

            // In text-file mode the data file is exported under the _current name before it is
            // deleted.
            Assert.True(globalclass.deleteData(1));

            Assert.Contains(Name + "_current.txt", UserFiles());
            Assert.False(File.Exists(DataFile));
        }

        [Fact]
        public void DeleteDataLeavesAnAlertTypeAlone()
        {
            // For the alert type, deleteData reports success in both modes, yet it leaves the live
            // database and the data file in place and exports nothing.
            Sql(MainDb, "UPDATE sensors SET sensortype = 'EL-WIFI-ALERT' WHERE sensorid = 1");
            sqlBits.createSQLData(1, true);
            WriteData();

            Assert.True(globalclass.deleteData(1));
            globalclass.useSQL = false;
            Assert.True(globalclass.deleteData(1));

            Assert.True(File.Exists(LiveFile));
            Assert.True(File.Exists(DataFile));
            Assert.Empty(UserFiles());
        }

        [Fact]
        public void ArchiveItMovesTheSensorsExportsAside()
        {
            string copies = Directory.CreateDirectory(Path.Combine(UserPath, "copies")).FullName;
            // Data-file copies, named by machine name, sensor and suffix, are archived along with
            // the user folder's files.
            globalclass.datacopypath = copies;
            File.WriteAllText(Path.Combine(UserPath, "Sensor" + MacCode + "_a.sdf"), "");
            File.WriteAllText(Path.Combine(UserPath, "Sensor" + MacCode + "_a.txt"), "");
            File.WriteAllText(Path.Combine(copies, Environment.MachineName + " sensor1 a.wdf"), "");

            // The second call finds only old-prefixed files and must neither add a second prefix
            // nor fail.
            Assert.True(globalclass.archiveIt(UserPath, 1));
            Assert.True(globalclass.archiveIt(UserPath, 1));
            // The .sdf gets an old prefix while its .txt export is removed.
            Assert.Equal(new[] { "oldSensor" + MacCode + "_a.sdf" }, UserFiles());
            // In the copies folder the prefix goes before the sensor part, after the machine name.
            Assert.Equal(Path.Combine(copies, Environment.MachineName + " oldsensor1 a.wdf"), Directory.GetFiles(copies)[0]);

            globalclass.useSQL = false;
            File.WriteAllText(Path.Combine(UserPath, "sensor1_b.txt"), "");
            // Text-file mode archives the sensor1_ file and leaves the earlier archived .sdf as it
            // was.
            Assert.True(globalclass.archiveIt(UserPath, 1));
            Assert.Equal(new[] { "oldSensor" + MacCode + "_a.sdf", "oldsensor1_b.txt" }, UserFiles());
        }

        [Fact]
        public void ArchiveToFolderMovesTheSensorsFilesUnderItsName()
        {
            globalclass.useSQL = false;
            string archive = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // Files of sensor 1, both live and old-prefixed, are mixed with files of sensors 2 and
            // 12, and sensor 12's names begin with the sensor1 text.
            foreach (string name in new[] { "sensor1_a.txt", "oldsensor1_b.txt", "sensor2_c.txt", "sensor12_d.txt" })
                File.WriteAllText(Path.Combine(UserPath, name), name);

            Assert.True(globalclass.archiveToFolder(UserPath, archive, 1));

            // Moved files take the sensor name Lab in place of their sensor1 or oldsensor1 prefix;
            // the contents show which file became which.
            Assert.Equal("sensor1_a.txt", File.ReadAllText(Path.Combine(archive, "Lab_a.txt")));
            Assert.Equal("oldsensor1_b.txt", File.ReadAllText(Path.Combine(archive, "Lab_b.txt")));
            // Other sensors' files stay; the ordinal sort puts sensor12 before sensor2.
            Assert.Equal(new[] { "sensor12_d.txt", "sensor2_c.txt" }, UserFiles());
        }

        [Fact]
        public void CreateDataStartsAFileThatSensorDataConnectAppendsTo()
        {
            WriteData();

            // Resets the data file to the blank header, dropping the three readings.
            Assert.True(globalclass.createData(1));
            // Opens a writer for sensor 1, kept in senconns, that appends to the data file.
            Assert.True(globalclass.sensordataconnect(DataFile, 1));
            globalclass.senconns[1].WriteLine("2026-03-05 09:07:03,20.5,50,0,0,");
            // Closing flushes the line so the file can be read back.
            globalclass.senconns[1].Close();

            Assert.Equal(Blank + "2026-03-05 09:07:03,20.5,50,0,0,\n", File.ReadAllText(DataFile));
            Assert.True(globalclass.recreateData);
            // Sensor 500 has no row in the main database, and connecting it gives false.
            Assert.False(globalclass.sensordataconnect(DataFile, 500));
        }

        [Fact]
        public void RebuildFileKeepsTheReadingsBeforeTheSampleStart()
        {
            globalclass.useSQL = false;
            WriteData();

            // With sample start 2, the rows with 0 and 1 in the fourth field stay and the row with
            // 2 is dropped.
            Assert.True(globalclass.rebuildFile(1, 2));

            Assert.Equal(Blank + "2026-03-05 09:07:03,20.5,50,0,0,\n2026-03-05 09:08:03,21,60,1,0,\n", File.ReadAllText(DataFile));
        }

        [Fact]
        public void ConvertsCelsiusAndChecksNamesAndFirmware()
        {
            // Results are rounded to one decimal: 21.3 × 1.8 + 32 = 70.34 gives 70.3, and -40 is
            // the same on both scales.
            Assert.Equal(70.3, globalclass.ctof(21.3));
            Assert.Equal(-40, globalclass.ctof(-40));

            // Accented letters, digits, spaces, brackets and the characters + # _ @ & - pass, and
            // so does an empty name.
            Assert.True(globalclass.checkValidCharacters("Lab 1 (A)+#_@&-é"));
            Assert.True(globalclass.checkValidCharacters(""));
            // A dot or a slash is rejected.
            Assert.False(globalclass.checkValidCharacters("Lab.1"));
            Assert.False(globalclass.checkValidCharacters("Lab/1"));

            // Versions from 2.3.12 and from 5.1.2 are accepted; 3.9.9, which lies between them, is
            // rejected, as is a two-part version.
            string[] enterprise = { "2.3.12", "2.4.0", "5.1.2", "5.2.0" };
            string[] not = { "2.3.11", "5.1.1", "5.0.9", "3.9.9", "2.4" };
            foreach (string fv in enterprise)
            {
                globalclass.gainspanfv = fv;
                // The version string is the failure message, naming the case that broke.
                Assert.True(globalclass.checkEnterprise(), fv);
            }
            foreach (string fv in not)
            {
                globalclass.gainspanfv = fv;
                Assert.False(globalclass.checkEnterprise(), fv);
            }
        }
    }
}
