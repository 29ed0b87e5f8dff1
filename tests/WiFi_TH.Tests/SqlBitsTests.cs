/*
 * Tests sqlBits on the per-sensor SQLite databases, whose live file sits beside the program as
 * Sensor_ plus the dashed MAC. Most tests build that file from the main database's sensor 1 with
 * createSQLData and add readings through AddReading. Archive then copies the file into the user
 * folder to serve as an archive. Results are checked by querying the files directly with Sql, by
 * the files left in the user folder, and by the text that createCSV writes beside an archive.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Windows.Forms;
using WiFi_TH;
using Xunit;

namespace WiFi_TH.Tests
{
    /// <summary>
    /// The per-sensor databases, through sqlBits as the program calls it.
    /// </summary>
    public class SqlBitsTests : ProgramFixture
    {
        /// <summary>
        /// The first reading's time, 10:00:00, which the archive names below encode.
        /// </summary>
        static readonly DateTime Start = new DateTime(2026, 1, 1, 10, 0, 0);

        /// <summary>
        /// Nullable readings let a row lack reading1 or reading2; samplestart is always 0.
        /// </summary>
        static void AddReading(string file, DateTime date, double? reading1, double? reading2, int audit = 0)
        {
            Sql(file, "INSERT INTO readings (readingdate, reading1, reading2, samplestart, audit) VALUES (@p0, @p1, @p2, 0, @p3)", date, reading1, reading2, audit);
        }

        string Archive(string name)
        {
            // Copies the live file under the given name into the user folder.
            string file = Path.Combine(UserPath, name);
            File.Copy(LiveFile, file);
            return file;
        }

        [Fact]
        public void AddConnectionCreatesAMissingFileAndCloseConnectionDropsIt()
        {
            // No live file exists yet, so addConnection creates one and fills its sensors row from
            // the main database.
            Assert.True(sqlBits.addConnection(1, MacCode));

            Assert.Equal("Lab", Sql(LiveFile, "SELECT sensorname FROM sensors"));
            Assert.True(sqlBits.closeConnection(1));
            // closeConnection also removes the id from sqlconns.
            Assert.False(sqlBits.sqlconns.ContainsKey(1));
        }

        [Fact]
        public void CreateSQLDataTakesLabelsOverAlarmValues()
        {
            // Sensor 1 gets a high-temperature label; sensor 2 has only tempmax.
            Sql(MainDb, "UPDATE sensors SET tempmax_label = 25.5, ch1name = 'Room' WHERE sensorid = 1");
            Sql(MainDb, "INSERT INTO sensors (sensorid, sensorname, tempunit, tempmax, sensortype, macaddress) VALUES (2, 'Hall', 1, 40, 'EL-WIFI-TH', '98.8B.AD.00.00.02')");

            Assert.True(sqlBits.createSQLData(1, true));
            Assert.True(sqlBits.createSQLData(2, true));

            // The label 25.5 replaces tempmax 30, while the unlabelled minimum keeps tempmin 10.
            Assert.Equal(25.5, Sql(LiveFile, "SELECT channel1maxalarmvalue FROM sensors"));
            Assert.Equal(10.0, Sql(LiveFile, "SELECT channel1minalarmvalue FROM sensors"));
            Assert.Equal((byte)1, Sql(LiveFile, "SELECT newalarms FROM sensors"));
            Assert.Equal("Room", Sql(LiveFile, "SELECT channel1label FROM sensors"));
            // Sensor 2's file is named by its own dashed MAC.
            string other = Path.Combine(Application.StartupPath, "Sensor_98-8B-AD-00-00-02.sdf");
            Assert.Equal(40.0, Sql(other, "SELECT channel1maxalarmvalue FROM sensors"));
            Assert.Equal((byte)0, Sql(other, "SELECT newalarms FROM sensors"));
            // createSQLData leaves no connection open for the sensor.
            Assert.False(sqlBits.sqlconns.ContainsKey(1));
        }

        [Fact]
        public void CheckSensorTabFillsAnEmptySensorsTable()
        {
            // The blank database's sensors table is empty.
            File.Copy(Path.Combine(Application.StartupPath, "blsensor.sdf"), LiveFile);
            sqlBits.addConnection(1, MacCode);

            Assert.True(sqlBits.checkSensorTab(1));
            // A second call must not add another row.
            Assert.True(sqlBits.checkSensorTab(1));

            Assert.Equal(1L, Sql(LiveFile, "SELECT count(*) FROM sensors"));
            Assert.Equal("EL-WIFI-TH", Sql(LiveFile, "SELECT sensortype FROM sensors"));
        }

        [Fact]
        public void RunsTheProgramsQueriesOnAFile()
        {
            sqlBits.addConnection(1, MacCode);
            string insert = "INSERT INTO readings (readingdate, reading1, reading2, samplestart) VALUES (@d, @r1, @r2, @s)";
            string[] names = { "@d", "@r1", "@r2", "@s" };
            // Parameter names pair by position with the ArrayList values.
            Assert.True(sqlBits.executeNonQuery(insert, names, new ArrayList { Start, 20.5, 45.5, 7 }, 1));
            Assert.True(sqlBits.executeNonQuery(insert, names, new ArrayList { Start.AddMinutes(1), 21.25, 44.5, 8 }, 1));
            // A failing statement gives false.
            Assert.False(sqlBits.executeNonQuery("INSERT INTO nothing VALUES (1)", new string[0], new ArrayList(), 1));

            Assert.Equal(2, sqlBits.countReadings(LiveFile));
            // A missing file gives -1 readings, and getDate gives the default DateTime.
            Assert.Equal(-1, sqlBits.countReadings(LiveFile + ".missing"));
            Assert.Equal(Start, sqlBits.getDate("SELECT min(readingdate) from readings", LiveFile));
            Assert.Equal(new DateTime(), sqlBits.getDate("SELECT min(readingdate) from readings", LiveFile + ".missing"));

            // Seven untyped columns, which getSensorInfo fills by position.
            DataTable table = new DataTable();
            for (int i = 0; i < 7; i++)
                table.Columns.Add("c" + i, typeof(object));
            DataRow dr = table.NewRow();
            // Column 5 is carried over from dr unchanged.
            dr[5] = Start;
            DataRow newdr = table.NewRow();
            sqlBits.getSensorInfo("Data Source=" + LiveFile, ref newdr, dr);
            // From the newest reading come reading1 as a float in column 2, reading2 as an int in
            // column 3 (44.5 gives 44), its date in column 4 and samplestart in column 6; columns
            // 0 and 1 stay empty.
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value, 21.25f, 44, Start.AddMinutes(1), Start, 8 }, newdr.ItemArray);

            // A newest reading with no reading1 leaves that column as it was.
            AddReading(LiveFile, Start.AddMinutes(2), null, 43);
            newdr = table.NewRow();
            sqlBits.getSensorInfo("Data Source=" + LiveFile, ref newdr, dr);
            // The 0 in column 6 is the samplestart that AddReading writes.
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value, DBNull.Value, 43, Start.AddMinutes(2), Start, 0 }, newdr.ItemArray);
        }

        [Fact]
        public void ReplaceSQLdataArchivesUpToTheLastSamplePeriodAndStartsAfresh()
        {
            sqlBits.createSQLData(1, true);
            AddReading(LiveFile, Start, 20, 50);
            AddReading(LiveFile, Start.AddMinutes(1), 20, 50);
            AddReading(LiveFile, Start.AddMinutes(5), 20, 50);

            // The archive ends at first reading + (count − 1) × sample period, 10:00 + 2 × 60 s,
            // not at the stored 10:05.
            Assert.True(sqlBits.replaceSQLdata(1, true));

            // 3 readings every 60 s end at 10:02.
            string archive = Path.Combine(UserPath, "Sensor" + MacCode + "_1_1_2026_10_0_0_1_1_2026_10_2_0.sdf");
            Assert.Equal(3L, Sql(archive, "SELECT count(*) FROM readings"));
            // The live file loses its readings but keeps its sensors row.
            Assert.Equal(0, sqlBits.countReadings(LiveFile));
            Assert.Equal("Lab", Sql(LiveFile, "SELECT sensorname FROM sensors"));
        }

        [Fact]
        public void ReplaceSQLdataWithoutASamplePeriodTakesItFromTheSecondGap()
        {
            sqlBits.createSQLData(1, true);
            // With no stored period, replaceSQLdata has to infer one.
            Sql(LiveFile, "UPDATE sensors SET sampleperiod = NULL");
            AddReading(LiveFile, Start, 20, 50);
            AddReading(LiveFile, Start.AddMinutes(1), 20, 50);
            AddReading(LiveFile, Start.AddMinutes(5), 20, 50);
            sqlBits.addConnection(1, MacCode);

            Assert.True(sqlBits.replaceSQLdata(1));

            // The gap from the second to the third reading, 240 s, twice: 10:08.
            Assert.True(File.Exists(Path.Combine(UserPath, "Sensor" + MacCode + "_1_1_2026_10_0_0_1_1_2026_10_8_0.sdf")));
        }

        [Fact]
        public void ReplaceSQLdataKeepsTheReadingsWhenTheyCannotBeDated()
        {
            // With no sensors row there is no sample period to date the last reading by.
            File.Copy(Path.Combine(Application.StartupPath, "blsensor.sdf"), LiveFile);
            AddReading(LiveFile, Start, 20, 50);
            sqlBits.addConnection(1, MacCode);

            // It returns false and moves nothing.
            Assert.False(sqlBits.replaceSQLdata(1));

            Assert.Equal(1, sqlBits.countReadings(LiveFile));
            Assert.Empty(UserFiles());
        }

        [Fact]
        public void DeleteAllDataRenamesTheSensorsArchives()
        {
            sqlBits.createSQLData(1, true);
            // One current archive and one that is already old.
            Archive("Sensor" + MacCode + "_1_1_2026_10_0_0_1_1_2026_10_2_0.sdf");
            Archive("oldsensor" + MacCode.ToLower() + "_1_1_2025_10_0_0_1_1_2025_10_2_0.sdf");

            Assert.True(sqlBits.deleteAllData(1));

            // The current archive takes the old prefix and, like the old one, is in lower case; no
            // file is added or lost.
            Assert.Equal(new[] { "oldsensor98-8b-ad-01-02-03_1_1_2025_10_0_0_1_1_2025_10_2_0.sdf", "oldsensor98-8b-ad-01-02-03_1_1_2026_10_0_0_1_1_2026_10_2_0.sdf" },
                UserFiles());
        }

        [Fact]
        public void CreateCSVExportsHumidityInCelsius()
        {
            sqlBits.createSQLData(1, true);
            // Audit 3 on the first reading fills the Event column.
            AddReading(LiveFile, Start, 20.5, 50, 3);
            AddReading(LiveFile, Start.AddMinutes(7), 21, 60);
            AddReading(LiveFile, Start.AddMinutes(14), 21, null);
            string archive = Archive("Sensor" + MacCode + "_1_1_2026_10_0_0_1_1_2026_10_1_0.sdf");

            // Returns the path of the .txt written beside the archive.
            Assert.Equal(archive.Replace(".sdf", ".txt"), sqlBits.createCSV(archive));

            // The second row's time is the first plus the sample period. A row with no humidity
            // has no dew point.
            Assert.Equal(new[] {
                "Lab,Time,Temperature(°C),High Alarm,Low Alarm,Humidity(%rh),High Alarm rh,Low Alarm rh,Dew Point(°C),Event",
                "1,01/01/2026 10:00:00,20.5,30,10,50,80,20,9.73,3",
                "2,01/01/2026 10:01:00,21,30,10,60,80,20,12.94,0",
                "3,01/01/2026 10:14:00,21,30,10,0" }, File.ReadAllLines(archive.Replace(".sdf", ".txt")));
        }

        [Fact]
        public void CreateCSVConvertsOldAlarmValuesToFahrenheit()
        {
            // tempunit 2 makes the stored Celsius alarms 30 and 10 come out as 86 and 50.
            Sql(MainDb, "UPDATE sensors SET tempunit = 2 WHERE sensorid = 1");
            sqlBits.createSQLData(1, true);
            AddReading(LiveFile, Start, 20.5, 50);
            string archive = Archive("Sensor" + MacCode + "_1_1_2026_10_0_0_1_1_2026_10_0_0.sdf");

            sqlBits.createCSV(archive);

            Assert.Equal(new[] {
                "Lab,Time,Temperature(°F),High Alarm,Low Alarm,Humidity(%rh),High Alarm rh,Low Alarm rh,Dew Point(°F),Event",
                "1,01/01/2026 10:00:00,68.9,86,50,50,80,20,49.50,0" }, File.ReadAllLines(archive.Replace(".sdf", ".txt")));
        }

        [Fact]
        public void CreateCSVExportsTwoLabelledTemperaturesWithNewAlarmsAsStored()
        {
            // Two Fahrenheit temperature channels, Fridge and Freezer, with only a
            // high-temperature label set.
            Sql(MainDb, "UPDATE sensors SET tempunit = 2, sensortype = 'EL-WIFI-DTC', tempmax_label = 90, ch1name = 'Fridge', ch2name = 'Freezer' WHERE sensorid = 1");
            sqlBits.createSQLData(1, true);
            AddReading(LiveFile, Start, 20.5, -18);
            string archive = Archive("Sensor" + MacCode + "_1_1_2026_10_0_0_1_1_2026_10_0_0.sdf");

            sqlBits.createCSV(archive);

            // The label 90 and the low alarm 10 come out as stored, the second channel's alarms
            // are 80 and 20, -18 °C shows as -0.4 °F, and there is no dew point column.
            Assert.Equal(new[] {
                "Lab,Time,Fridge (°F),High Alarm,Low Alarm,Freezer (°F),High Alarm,Low Alarm,Event",
                "1,01/01/2026 10:00:00,68.9,90,10,-0.4,80,20,0" }, File.ReadAllLines(archive.Replace(".sdf", ".txt")));

            // An EL-WIFI-DTP writes its second temperature the same way.
            Sql(archive, "UPDATE sensors SET sensortype = 'EL-WIFI-DTP'");
            sqlBits.createCSV(archive);
            Assert.Equal("1,01/01/2026 10:00:00,68.9,90,10,-0.4,80,20,0", File.ReadAllLines(archive.Replace(".sdf", ".txt"))[1]);
        }

        [Fact]
        public void UpdateDataBringsOldFilesToTheCurrentLayout()
        {
            // Builds an old-layout file under another name and moves it into place, so the live
            // file has only the older columns.
            Sql(LiveFile + ".new", "CREATE TABLE sensors (sensorid int, sensorname nvarchar(100), tempunit int)");
            File.Move(LiveFile + ".new", LiveFile);
            Sql(LiveFile, "CREATE TABLE readings (readingid integer PRIMARY KEY, readingdate datetime, reading1 float, reading2 float, samplestart int)");

            // A second run on the already-updated file must still succeed.
            Assert.True(sqlBits.updateData());
            Assert.True(sqlBits.updateData());
            // Applies the update to the blank database beside the program.
            Assert.True(sqlBits.updateblData());

            // This count can run only if the new columns exist; they hold no values, so the sum is
            // 0.
            Assert.Equal(0L, Sql(LiveFile, "SELECT count(sampleperiod) + count(newalarms) + count(channel1label) + count(channel2label) FROM sensors"));
            // readings must gain audit as well.
            Assert.Equal(0L, Sql(LiveFile, "SELECT count(audit) FROM readings"));
            // The updates must close every file they opened.
            Assert.False(IsOpen(LiveFile));
            Assert.False(IsOpen(Path.Combine(Application.StartupPath, "blsensor.sdf")));
        }
    }
}
