/*
 * Exercises SensorStorage over WiFiSensorComms, connected by TCP to a device served from an image
 * file. Each test logs sessions into the image with Device.Log and connects with a product id. It
 * then finds the sessions, downloads one into a temporary folder and checks the text written
 * there. Rows builds the logged readings with unix times, Local turns those times into the local
 * strings the download writes, and Dispose stops the served device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SensorDevice;
using WiFi_TH;
using Xunit;

namespace WiFi_TH.Tests
{
    /// <summary>
    /// SensorStorage joined, as the download window joins it, to WiFiSensorComms talking to the
    /// sensor stand-in.
    /// </summary>
    public class SensorStorageTests : IDisposable
    {
        const uint T0 = 1767261600;     // 2026-01-01 10:00:00 UTC
        private TcpListener m_device;
        /// <summary>
        /// GetTempFileName creates the file; the constructor deletes it so the image is absent
        /// until Device.Log writes it.
        /// </summary>
        private string m_image = Path.GetTempFileName();
        /// <summary>
        /// A fresh folder per test, so Download finds only this test's output.
        /// </summary>
        private string m_folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public SensorStorageTests()
        {
            File.Delete(m_image);
        }

        public void Dispose()
        {
            if (m_device != null)
                m_device.Stop();
        }

        /// <summary>
        /// count readings every period seconds from start; the first sent are logged as sent.
        /// </summary>
        static string[] Rows(int count, uint start, uint period, int sent, Func<int, string> values)
        {
            string[] rows = new string[count];
            for (int i = 0; i < count; i++)
                rows[i] = ((i < sent) ? 0 : start + period * i).ToString() + "," + values(i);
            return rows;
        }

        SensorStorage Connect(string productId)
        {
            // Port 0 lets the system pick the port, which WiFiSensorComms then reads back.
            m_device = Device.Serve(m_image, 0, productId, "Lab", ProgramFixture.Mac);
            // The comms connect to sensorip, so it must point at loopback before they are built.
            globalclass.sensorip = "127.0.0.1";
            WiFiSensorComms comms = new WiFiSensorComms(((IPEndPoint)m_device.LocalEndpoint).Port);
            // USBDownload2 wraps the same comms object as SensorStorage.
            return new SensorStorage(comms, new USBDownload2(comms));
        }

        static string Local(uint unix)
        {
            // Converts to the machine's local time, as the download writes it.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unix).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        }

        string[] Download(SensorStorage storage, SensorStorageSession session, bool degF, bool cloud)
        {
            storage.readSessionData(session, m_folder, true, degF, cloud);
            // Reads the first file in the folder, so a second download needs the earlier file
            // deleted first.
            return File.ReadAllLines(Directory.GetFiles(m_folder)[0]);
        }

        [Fact]
        public void FindsSessionsAndDownloadsOneOverSeveralBlocks()
        {
            // The first session has 1200 readings a minute apart; the raw values 2000+i and 450+(i
            // mod 100) come out divided by 100 and 10.
            Device.Log(m_image, Rows(1200, T0, 60, 0, i => (2000 + i) + "," + (450 + i % 100)), 60, 0);
            // The second session, a day later, has 20 readings every 300 s.
            Device.Log(m_image, Rows(20, T0 + 86400, 300, 0, i => "-150,600"), 300, 0);
            SensorStorage storage = Connect("1");

            List<SensorStorageSession> sessions = storage.findSessions(true);

            Assert.Equal(2, sessions.Count);
            Assert.Equal(1200u, sessions[0].NoOfReadings);
            Assert.Equal(Local(T0), sessions[0].SessionStart.ToString("yyyy-MM-dd HH:mm:ss"));
            Assert.Equal(Local(T0 + 60 * 1199), sessions[0].SessionFinish.ToString("yyyy-MM-dd HH:mm:ss"));
            // The second session ends in the block it starts in; its finish is local time too.
            Assert.Equal(20u, sessions[1].NoOfReadings);
            Assert.Equal(Local(T0 + 86400 + 300 * 19), sessions[1].SessionFinish.ToString("yyyy-MM-dd HH:mm:ss"));

            storage.readSessionData(sessions[0], m_folder, true, false);
            // The name is the MAC, the local start with dashes in the time, and the reading count.
            string file = Path.Combine(m_folder, ProgramFixture.Mac + " " + sessions[0].SessionStart.ToString("yyyy-MM-dd HH-mm-ss") + " 1200 readings.txt");
            string[] lines = File.ReadAllLines(file);
            Assert.Equal(1201, lines.Length);
            Assert.Equal("Lab,Time,MEAS_TEMPERATURE(°C),MEAS_HUMIDITY(%RH)", lines[0]);
            Assert.Equal("1," + Local(T0) + ",20,45", lines[1]);
            // Row 511 is index 510: 2510 / 100 = 25.1, and 450 + 10 = 460, which / 10 = 46.
            Assert.Equal("511," + Local(T0 + 60 * 510) + ",25.1,46", lines[511]);
            // The last row is index 1199: 3199 gives 31.99, and 549 gives 54.9.
            Assert.Equal("1200," + Local(T0 + 60 * 1199) + ",31.99,54.9", lines[1200]);
        }

        [Fact]
        public void SkipsReadingsAlreadySentAndCountsThem()
        {
            // The first unsent reading is the last slot of the second block.
            Device.Log(m_image, Rows(1022, T0, 60, 1019, i => i + ",0"), 60, 0);
            SensorStorage storage = Connect("1");

            SensorStorageSession session = storage.findSessions(false)[0];

            // TxSampleNo counts the sent readings, and only the three unsent ones form the
            // session.
            Assert.Equal(1019u, session.TxSampleNo);
            Assert.Equal(3u, session.NoOfReadings);
            // The start moves on by 1019 periods of 60 s.
            Assert.Equal(new DateTime(2026, 1, 1, 10, 0, 0).AddSeconds(60 * 1019), session.SessionStart);
            string[] lines = Download(storage, session, false, false);
            Assert.Equal(4, lines.Length);
            // Index 1019 was logged as 1019, which comes out as 10.19.
            Assert.EndsWith(",10.19,0", lines[1]);
            Assert.EndsWith(",10.2,0", lines[2]);
            Assert.EndsWith(",10.21,0", lines[3]);
        }

        [Fact]
        public void ConvertsTemperatureToFahrenheit()
        {
            // 2000 is 20 °C, giving 68 °F; humidity 455 gives 45.5, unconverted.
            Device.Log(m_image, Rows(3, T0, 60, 0, i => "2000,455"), 60, 0);
            SensorStorage storage = Connect("1");

            string[] lines = Download(storage, storage.findSessions(true)[0], true, false);

            Assert.Equal("Lab,Time,MEAS_TEMPERATURE(°F),MEAS_HUMIDITY(%RH)", lines[0]);
            Assert.Equal("1," + Local(T0) + ",68,45.5", lines[1]);
        }

        [Fact]
        public void LeavesOutAChannelWithNoScale()
        {
            Device.Log(m_image, Rows(3, T0, 60, 0, i => "125,999"), 60, 0);
            // Under product 3, 125 comes out as 12.5, the second channel is omitted, and the
            // header drops the brackets.
            SensorStorage storage = Connect("3");

            string[] lines = Download(storage, storage.findSessions(true)[0], false, false);

            Assert.Equal("Lab,Time,MEAS_TEMPERATURE °C", lines[0]);
            Assert.Equal("1," + Local(T0) + ",12.5", lines[1]);
        }

        [Fact]
        public void CloudFileKeepsAChannelThatTheTextFileDropsForABadFirstReading()
        {
            // Only the first humidity reading is -32000.
            Device.Log(m_image, Rows(2, T0, 60, 0, i => "2000," + (i == 0 ? "-32000" : "500")), 60, 0);
            SensorStorage storage = Connect("1");
            SensorStorageSession session = storage.findSessions(true)[0];

            string[] text = Download(storage, session, false, false);
            // Removed so that Download reads the cloud output.
            File.Delete(Directory.GetFiles(m_folder)[0]);
            string[] cloud = Download(storage, session, false, true);

            // The text file drops the humidity channel, keeping temperature only.
            Assert.Equal("Lab,Time,MEAS_TEMPERATURE °C", text[0]);
            Assert.Equal("2," + Local(T0 + 60) + ",20", text[2]);
            Assert.EndsWith(" readings.cld", Directory.GetFiles(m_folder)[0]);
            // The cloud file keeps humidity and writes the -32000 reading as -3200.
            Assert.Equal(new[] { "Lab,Time,MEAS_TEMPERATURE(°C),MEAS_HUMIDITY(%RH)", "1," + Local(T0) + ",20,-3200", "2," + Local(T0 + 60) + ",20,50" }, cloud);
        }

        [Fact]
        public void FindsSessionsWhenTheOnlyUnusedBlockIsTheLastAndWhenNoneIs()
        {
            // One session of 510 × 510 + 5 readings a second apart.
            Device.Log(m_image, Rows(510 * 510 + 5, T0, 1, 0, i => "1,1"), 1, 0);
            SensorStorage storage = Connect("1");

            List<SensorStorageSession> sessions = storage.findSessions(false);

            Assert.Single(sessions);
            Assert.Equal((uint)(510 * 510 + 5), sessions[0].NoOfReadings);

            // A second session takes the last block, so the flash is full.
            Device.Log(m_image, Rows(3, T0 + 86400 * 7, 60, 0, i => "1,1"), 60, 0);
            // Runs on a task with a 30-second limit, so a search that never ends fails the test
            // instead of hanging it.
            Task<List<SensorStorageSession>> full = Task.Run(() => storage.findSessions(false));
            Assert.True(full.Wait(30000));
            // Both sessions are found, in the order they were logged.
            Assert.Equal(new uint[] { 510 * 510 + 5, 3 }, full.Result.ConvertAll(s => s.NoOfReadings));
        }
    }
}
