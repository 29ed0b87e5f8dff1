using System;
using System.Globalization;

namespace WiFi_TH
{
    /// <summary>
    /// The first two bytes of a block's header.
    /// </summary>
    enum StorageMarkers : ushort
    {
        STORAGE_MARKER_NEW = 0x0001,    // block that starts a session
        STORAGE_MARKER_CONT = 0x0002,   // block that continues the session of the block before
        STORAGE_MARKER_UNUSED = 0xFFFF  // erased block
    }

    /// <summary>
    /// Why the sensor started the session, as its header records it.
    /// </summary>
    enum SessionReason : ushort
    {
        REASON_NONE = 0
    }

    /// <summary>
    /// Rows of SensorStorage's sensorUnits; the names are the column headings of a download.
    /// </summary>
    enum MeasurementTypes
    {
        MEAS_NONE = 0,
        MEAS_TEMPERATURE = 1,
        MEAS_CURRENT = 2,
        MEAS_VOLTAGE = 3,
        MEAS_HUMIDITY = 4
    }

    /// <summary>
    /// The 16-byte header at the start of a flash block (little-endian): marker, reason code,
    /// sample period in seconds and the number of the session's readings sent before this block.
    /// </summary>
    class SensorStorageHeader
    {
        public UInt32 StartAddress { get; private set; }
        public StorageMarkers Marker { get; private set; }
        public UInt16 ReasonCode { get; private set; }
        public UInt32 SampleFreq { get; private set; }
        public UInt32 SampleNo { get; private set; }

        public SensorStorageHeader(UInt32 startAddress, byte[] header)
        {
            StartAddress = startAddress;
            Marker = (StorageMarkers)BitConverter.ToUInt16(header, 0);
            ReasonCode = BitConverter.ToUInt16(header, 2);
            SampleFreq = BitConverter.ToUInt32(header, 4);
            SampleNo = BitConverter.ToUInt32(header, 8);
        }
    }

    /// <summary>
    /// One 8-byte reading: time in Unix seconds (0 once sent, 0xFFFFFFFF where erased) and two
    /// signed raw values.
    /// </summary>
    class SensorStorageReadings
    {
        public UInt32 Time { get; private set; }
        public short Reading1 { get; private set; }
        public short Reading2 { get; private set; }

        public SensorStorageReadings(byte[] reading)
        {
            Time = BitConverter.ToUInt32(reading, 0);
            Reading1 = BitConverter.ToInt16(reading, 4);
            Reading2 = BitConverter.ToInt16(reading, 6);
        }

        /// <summary>
        /// Time, then each channel: a scale of -2 leaves it out, -1 writes the raw value and any
        /// other divides by it. Temperatures (measTypes 1) are converted when degF is set.
        /// </summary>
        public string ToCSV(int[] scales, int[] measTypes, bool degF, bool localTime)
        {
            DateTime time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Time);
            if (localTime)
                time = time.ToLocalTime();
            string csv = time.ToString("yyyy-MM-dd HH:mm:ss");
            short[] raw = { Reading1, Reading2 };
            for (int x = 0; x < 2; x++)
            {
                if (scales[x] == -2)
                    continue;
                double value = (scales[x] == -1) ? raw[x] : (double)raw[x] / scales[x];
                if ((measTypes[x] == 1) && degF)
                    value = globalclass.ctof(value);
                csv += "," + value.ToString(CultureInfo.InvariantCulture);
            }
            return csv;
        }
    }

    /// <summary>
    /// A logging session found in flash: where it starts, how many readings were already sent
    /// and where its unsent readings lie.
    /// </summary>
    class SensorStorageSession
    {
        public UInt32 StartHeaderAddr { get; set; }
        public UInt32 SampleFreq { get; set; }
        public UInt32 TxSampleNo { get; set; }
        public SessionReason ReasonCode { get; set; }
        public UInt32 ReadLogAddr { get; set; }
        public UInt32 StoreLogAddr { get; set; }
        public UInt32 NoOfReadings { get; set; }
        public DateTime SessionStart { get; set; }
        public DateTime SessionFinish { get; set; }
    }
}
