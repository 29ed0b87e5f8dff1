using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;

/*
1. Read all headers
2. Read extra - if is start of session, read rest of session from previous block
     then rest of session from current block
    if is end of session, find start of session from one of previous
3.  Find unfinished header & find start of session and read until end of that block
3. Find any 'blank' readings did not get collected - ensure is at end of session
4. Complete processing header - check reason
*/

namespace WiFi_TH
{
    class SensorStorage : IDisposable
    {
        #region Constants
        /// <summary>
        /// 2 MiB of flash split into 4096-byte blocks gives 512 blocks, each starting with a
        /// 16-byte header.
        /// </summary>
        private const UInt32 FLASH_SIZE = 2 * 1024 * 1024;
        private const UInt32 FLASH_BLOCK_SIZE = 4096;
        /// <summary>
        /// One 32-byte read holds 4 readings of 8 bytes, which is the most getReadings will fetch
        /// at once.
        /// </summary>
        private const UInt32 FLASH_READ_BLOCK_SIZE = 32;
        private const UInt32 FLASH_HEADER_SIZE = 16;
        private const UInt32 FLASH_READING_SIZE = 8;
        /// <summary>
        /// Readings per block: (4096 - 16 header bytes) / 8 bytes per reading = 510.
        /// </summary>
        private const UInt32 FLASH_BLOCK_NO_READINGS = 510;
        #endregion

        #region Member variables
        private WiFiSensorComms sensorComms;
        private USBDownload2 parentFrm;
        private int noSessions = 0;

        /// <summary>
        /// Each value is an index into scalingVals (2 gives 100, 1 gives 10); -2 is passed on
        /// unchanged and marks a channel with no scaling. Rows are selected by product ID, so IDs
        /// outside 0 to 10 throw.
        /// </summary>
        private static int[,] sensorScaling = 
        {
            {-2, -2},     // None
            {2, 1},     // RH & T
            {2, -2},        // A & A
            {1, -2},        // V & empty
            {2, -2},      // Photo & empty
            {-2, -2},      // IR?
            {2, -2},       // IAQ
            {2, -2},       // Pm2.5 & Pm10
            {2, 1},      // Tri T & Bi T
            {1, 1},       // Tri T & Tri T
            {2, 2}       // RGB Colour & empty
        };

        /// <summary>
        /// These values select rows of sensorUnits: 1 gives °C or °F and 4 gives %RH. The same
        /// values are also cast to MeasurementTypes for the column headings.
        /// </summary>
        private static int[,] sensorMeasType = 
        {
            {0, 0},     // None
            {1, 4},     // RH & T
            {1, 0},        // A & A
            {1, 0},        // V & empty
            {1, 0},      // Photo & empty
            {1,0},      // IR?
            {1,0},       // IAQ
            {1,0},       // Pm2.5 & Pm10
            {1,4},      // Tri T & Bi T
            {1,1},       // Tri T & Tri T
            {1,1}       // RGB Colour & empty
        };

        private static int[] scalingVals = {1, 10, 100, 1000};
        private static string[,] sensorUnits = 
        { 
            {"", ""}, 
            {"°C", "°F"}, 
            { "A", "" }, 
            { "V", "" }, 
            { "%RH", "" } 
        };

        private bool disposed = false;
        #endregion

        #region Constructor
        public SensorStorage(WiFiSensorComms wsc, USBDownload2 frmIn)
        {
            parentFrm = frmIn;
            sensorComms = wsc;
        }
        ~SensorStorage()
        {
        }
        #endregion

        #region Methods
        // Find sessions from flash memory in sensor
        public List<SensorStorageSession> findSessions(Boolean localTime)
        {
            List<SensorStorageSession> sessions = new List<SensorStorageSession>();

            // Read all headers from sensor flash
            List<SensorStorageHeader> headerList = readFlashHeaders();
            parentFrm.setupProgress(noSessions);

            // Find first unused header
            int index = headerList.FindIndex(
                delegate(SensorStorageHeader header)
                {
                    return (header.Marker == StorageMarkers.STORAGE_MARKER_UNUSED);
                }
            );
            // The ring of blocks is walked once, starting just after the first unused block and
            // stopping when it is reached again. A full flash has no unused block: the walk then
            // starts at block 0 and stops when cv wraps back. rebuildSession moves cv past the
            // blocks that the session uses.
            int cv = (index + 1) % headerList.Count;

            // Loop through all headers, starting after unused header
            while (cv != index)
            {
                int last = cv;
                // If current header is start or continued session, then rebuild session
                if (headerList[cv].Marker == StorageMarkers.STORAGE_MARKER_NEW || headerList[cv].Marker == StorageMarkers.STORAGE_MARKER_CONT)
                {
                    SensorStorageSession session = rebuildSession(headerList, localTime, ref cv);
                    // Ignore sessions with no readings
                    if (session.NoOfReadings > 0)
                        sessions.Add(session);
                    parentFrm.updateProgress();
                }

                // Increment cv
                if (++cv >= headerList.Count)
                    cv = 0;
                if ((index < 0) && (cv <= last))
                    break;
            }

            return sessions;
        }

        // Read session readings and write them to a data file
        public void readSessionData(SensorStorageSession session, string folderPath, Boolean localTime, Boolean degF, Boolean doCloud = false)
        {
            // Read loop variables
            UInt32 readLogAddr = session.ReadLogAddr;
            UInt32 noOfReadings = session.NoOfReadings;
            int sensorScalesFound = 0;

            // Sensor variables
            int[] sensorScales = { 100, 10 };
            int[] measTypes = { 0, 0 };
            string[] units = {"", ""};
            string fileExt = "txt";
            if (doCloud)
            {
                fileExt = "cld";
            }

            // Determine type of sensor
            MeasurementTypes[] thisMeasTypes = { MeasurementTypes.MEAS_NONE, MeasurementTypes.MEAS_NONE };
            Byte productid = sensorComms.getProductID();

            sensorScales[0] = ((sensorScaling[productid, 0] > -1) ? scalingVals[sensorScaling[productid, 0]] : sensorScaling[productid, 0]);
            sensorScales[1] = ((sensorScaling[productid, 1] > -1) ? scalingVals[sensorScaling[productid, 1]] : sensorScaling[productid, 1]);
            measTypes[0] = sensorMeasType[productid, 0];
            measTypes[1] = sensorMeasType[productid, 1];
            thisMeasTypes[0] = (MeasurementTypes)sensorMeasType[productid, 0];
            thisMeasTypes[1] = (MeasurementTypes)sensorMeasType[productid, 1];
            units[0] = sensorUnits[measTypes[0], (((measTypes[0] == 1) && degF) ? 1 : 0)];
            units[1] = sensorUnits[measTypes[1], (((measTypes[1] == 1) && degF) ? 1 : 0)];

            // Create new data file and add column headings
            string fileName = string.Format("{2} {0} {1} readings." + fileExt, session.SessionStart.ToString("yyyy-MM-dd HH-mm-ss"),
                session.NoOfReadings.ToString(), sensorComms.MACAddress);
            // Encoding.Default writes with the system ANSI code page, so the degree sign in the
            // units takes that code page's byte.
            TextWriter textFile = new StreamWriter(folderPath + "\\" + fileName, false, System.Text.Encoding.Default);
            if (!doCloud)
            {
                int[] foundScales = { -1, -1 };
                // Check first session to find out if scale values are valid (some sensors have bad measurement values)
                if (isBlockStart(readLogAddr))
                    readLogAddr += FLASH_HEADER_SIZE;
                SensorStorageReadings[] newReadings = getReadings(readLogAddr, 1);
                for (int x = 0; x < 2; x++)
                {
                    short testVal = ((x == 1) ? newReadings[0].Reading2 : newReadings[0].Reading1);
                    if ((sensorScales[x] > -1) && (testVal > -30000))
                    {
                        foundScales[x] = sensorScales[x];
                        sensorScalesFound++;    // both scales valid
                    }
                    else
                    {
                        foundScales[x] = -2;    // not a valid scale
                    }
                }
                for (int x = 0; x < 2; x++)
                {
                    // none of the readings have valid scales - must be 1st pass with 1 reading - so disable scale
                    if ((sensorScalesFound == 0) && (sensorScales[x] > -1) && (foundScales[x] == -2))
                    {
                        sensorScales[x] = -1;
                        sensorScalesFound++;    // both scales valid
                    }
                    else
                    {
                        sensorScales[x] = foundScales[x];
                    }
                }
            }
            else
            {
                // Cloud files skip the first-reading check, so the column count comes from the
                // table alone.
                if (sensorScales[1] > -1)
                    sensorScalesFound = 2;
                else
                    sensorScalesFound = 1;
            }

            if (sensorScalesFound > 1)
            {
                textFile.WriteLine(string.Format("{0},Time,{1}({2}),{3}({4})", sensorComms.readSensorName(), thisMeasTypes[0], units[0],
                    thisMeasTypes[1], units[1]));
            }
            else if (sensorScalesFound == 1)
            {
                textFile.WriteLine(string.Format("{0},Time,{1} {2}", sensorComms.readSensorName(), thisMeasTypes[0], units[0]));
            }
            else
            {
                // With no usable channel, no heading is written and only a single row is output.
                noOfReadings = 1;
            }

            // Read all readings and add to file
            int count = 1;
            while (noOfReadings > 0)
            {
                // Block boundary
                if (isBlockStart(readLogAddr))
                {
                    readLogAddr += FLASH_HEADER_SIZE;
                }

                // Read readings - read 4 at a time unless at start of 32 byte block
                UInt32 noToRead;
                // Right after a header skip the address sits at offset 16 of a 32-byte read block.
                // (32 - 16) / 8 = 2 readings brings it to the next 32-byte boundary, so a read
                // never runs into the next block's header.
                if (((readLogAddr % FLASH_READ_BLOCK_SIZE) == 0) && (noOfReadings >= 4))
                    noToRead = 4;
                else
                {
                    noToRead = ((FLASH_READ_BLOCK_SIZE - (readLogAddr % FLASH_READ_BLOCK_SIZE)) / FLASH_READING_SIZE);
                    // This count is never zero and never more than the readings left, so the loop
                    // always advances and stops exactly at zero.
                    if ((noToRead > noOfReadings) || (noToRead == 0))
                        noToRead = noOfReadings;
                }

                // Read readings
                SensorStorageReadings[] newReadings = getReadings(readLogAddr, noToRead);
                for (int x = 0; x < noToRead; x++)
                {
                    // Add readings to file
                    textFile.WriteLine(count++ + "," + newReadings[x].ToCSV(sensorScales, measTypes, degF, localTime));
                    // Wrapping back to 0 lands on a block start, so the next pass skips that
                    // block's header.
                    nextReadingAddress(ref readLogAddr);
                }
                noOfReadings -= noToRead;
                // The writer is not in a using block. Flushing after each batch keeps the rows
                // already written if a later flash read throws.
                textFile.Flush();   // do not ever remove
            }
            textFile.Close();

        }

        // Read the header of every block in flash memory
        private List<SensorStorageHeader> readFlashHeaders()
        {
            List<SensorStorageHeader> headerList = new List<SensorStorageHeader>();

            // Read each of the 512 headers in flash memory
            for (UInt32 cv = 0; cv < FLASH_SIZE; cv += FLASH_BLOCK_SIZE)
            {
                SensorStorageHeader sh = new SensorStorageHeader(cv, sensorComms.readFlash(cv, FLASH_HEADER_SIZE));
                if ((sh.Marker == StorageMarkers.STORAGE_MARKER_NEW) || (sh.Marker == StorageMarkers.STORAGE_MARKER_CONT))
                    noSessions++;
                headerList.Add(sh);
                // The pause happens once per header, so a full scan takes at least 512 ms.
                System.Threading.Thread.Sleep(1);
            }
            return headerList;
        }

        // Read/rebuild session from in memory headers and data from flash reads
        private SensorStorageSession rebuildSession(List<SensorStorageHeader> headerList, Boolean localTime, ref int index)
        {
            SensorStorageSession session = new SensorStorageSession();

            // Store start information from header
            session.StartHeaderAddr = headerList[index].StartAddress;
            session.SampleFreq = headerList[index].SampleFreq;
            session.TxSampleNo = headerList[index].SampleNo;
            session.ReasonCode = (SessionReason)headerList[index].ReasonCode;

            // Find start of unsent readings - must be in the next session
            UInt32 firstUnsent = findUnsentReading(session, headerList, ref index);
            // Find last readings in session - search for FFFFFFFF time marker
            findLastReading(session, headerList, ref index, firstUnsent, localTime);

            return session;
        }

        // Find first unsent reading by looking for finish session flag or unused block
        private UInt32 findUnsentReading(SensorStorageSession session, List<SensorStorageHeader> headerList, ref int index)
        {
            // Move to next header
            if (++index == headerList.Count)
                index = 0;

            // If next header is continued
            UInt32 cv;
            // A continued block holds only sent readings from this session when the previous
            // block's last slot is not the end marker and its own first reading still has a zero
            // time. Each such block adds a full 510 to TxSampleNo.
            if (headerList[index].Marker == StorageMarkers.STORAGE_MARKER_CONT)
            {
                while (headerList[index].Marker == StorageMarkers.STORAGE_MARKER_CONT)
                {
                    // Read end of previous header block
                    if (index == 0)
                        cv = FLASH_SIZE - FLASH_READING_SIZE;
                    else
                        cv = headerList[index].StartAddress - FLASH_READING_SIZE;

                    SensorStorageReadings endData = new SensorStorageReadings(sensorComms.readFlash(cv, FLASH_READING_SIZE));
                    // if end of session data is reached
                    if (endData.Time == 0xFFFFFFFF)
                        break;

                    // Read beginning of current header block
                    SensorStorageReadings startData = new SensorStorageReadings(sensorComms.readFlash(headerList[index].StartAddress + FLASH_HEADER_SIZE, FLASH_READING_SIZE));
                    // if start of session data reached
                    if (startData.Time != 0x00000000)
                        break;

                    session.TxSampleNo += FLASH_BLOCK_NO_READINGS;
                    if (++index == headerList.Count)
                        index = 0;
                }

            }

            // Find address of first unsent reading in (previous) header
            index = (index == 0) ? headerList.Count - 1 : index - 1;
            cv = headerList[index].StartAddress + FLASH_HEADER_SIZE;
            do
            {
                SensorStorageReadings startData = new SensorStorageReadings(sensorComms.readFlash(cv, FLASH_READING_SIZE));
                // Readings with a zero time are counted as already transmitted. The first non-zero
                // time, or the next block start, is returned.
                if (startData.Time != 0x00000000)
                    break;

                session.TxSampleNo++;
                cv += FLASH_READING_SIZE;
            }
            while (!isBlockStart(cv));

            return cv;

        }

        // Find last readings in session - search for FFFFFFFF time marker
        private UInt32 findLastReading(SensorStorageSession session, List<SensorStorageHeader> headerList, ref int index, UInt32 firstUnsent, Boolean localTime)
        {
            // Search through readings in this header unless last reading has already been found
            UInt32 cv = firstUnsent;

            // Loop through readings until timestamp marker is found
            Boolean endFound = false;
            UInt32 lastStampedTime = 0;
            UInt32 numExtraHeaders = 0;
            // Set up unix start time for conversions from time offset
            System.DateTime unixStart = new System.DateTime(1970, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);
            while (!isBlockStart(cv))
            {
                SensorStorageReadings data = new SensorStorageReadings(sensorComms.readFlash(cv, FLASH_READING_SIZE));

                // End of session marker found - finish processing of session (this block only)
                if (data.Time == 0xFFFFFFFF)
                {
                    // Store session end
                    session.StoreLogAddr = cv;
                    endFound = true;
                    System.DateTime endStamp = unixStart.AddSeconds(lastStampedTime);
                    session.SessionFinish = endStamp;
                    if (localTime == true)
                    {
                        session.SessionFinish = endStamp.ToLocalTime();
                    }
                    break;
                }

                // Store session start values
                if (session.ReadLogAddr == 0)
                {
                    session.ReadLogAddr = cv;
                    System.DateTime startStamp = unixStart.AddSeconds(data.Time);
                    session.SessionStart = startStamp;
                    if (localTime == true)
                    {
                        session.SessionStart = startStamp.ToLocalTime();
                    }
                }

                lastStampedTime = data.Time;
                session.NoOfReadings++;
                nextReadingAddress(ref cv);

            }

            // Find address of last reading in session - search following headers until session end marker is found
            if (endFound == false)
            {
                if (++index == headerList.Count)
                    index = 0;

                // If next header is continued
                UInt32 endAddr;
                if (headerList[index].Marker == StorageMarkers.STORAGE_MARKER_CONT)
                {
                    while (headerList[index].Marker == StorageMarkers.STORAGE_MARKER_CONT)
                    {
                        // Read end of previous header block
                        if (index == 0)
                            endAddr = FLASH_SIZE - FLASH_READING_SIZE;
                        else
                            endAddr = headerList[index].StartAddress - FLASH_READING_SIZE;

                        SensorStorageReadings endData = new SensorStorageReadings(sensorComms.readFlash(endAddr, FLASH_READING_SIZE));
                        // if end of session data is reached
                        if (endData.Time == 0xFFFFFFFF)
                            break;

                        // Each continued block whose previous block did not end with the marker is
                        // counted, and the walk moves one block further.
                        numExtraHeaders++;
                        if (++index == headerList.Count)
                            index = 0;
                    }

                }

                // Move to first header of overnight session
                index = (index == 0) ? headerList.Count - 1 : index - 1;
                // The blocks counted, minus one, are the full middle blocks. For example, 3
                // counted blocks add 2 * 510 = 1020 readings. The final block is counted reading
                // by reading below.
                session.NoOfReadings += (--numExtraHeaders) * FLASH_BLOCK_NO_READINGS;

                // Find address of last reading in session
                cv = headerList[index].StartAddress + FLASH_HEADER_SIZE;
                while (!isBlockStart(cv))
                {
                    SensorStorageReadings data = new SensorStorageReadings(sensorComms.readFlash(cv, FLASH_READING_SIZE));
                    if (data.Time != 0xFFFFFFFF)
                    {
                        session.NoOfReadings++;
                        cv += FLASH_READING_SIZE;
                        lastStampedTime = data.Time;
                    }
                    else
                    {
                        // Store session end
                        session.StoreLogAddr = cv;
                        System.DateTime unixEnd = unixStart.AddSeconds(lastStampedTime);
                        session.SessionFinish = unixEnd;
                        if (localTime == true)
                        {
                            session.SessionFinish = unixEnd.ToLocalTime();
                        }
                        break;
                    }
                }


            }

            return cv;
        }

        // read a set of readings from sensor - cant read more than 4 so multiple reads when than 4 required
        private SensorStorageReadings[] getReadings(UInt32 startAddress, UInt32 numReadings)
        {
            SensorStorageReadings[] readings = null;
            // Calls for more than 4 readings return null, so callers must keep each request within
            // one 32-byte read.
            if (numReadings <= 4)
            {
                readings = new SensorStorageReadings[numReadings];
                byte[] newData = sensorComms.readFlash(startAddress, numReadings * FLASH_READING_SIZE);
                byte[] reading = new byte[FLASH_READING_SIZE];
                for (int x = 0; x < numReadings; x++)
                {
                    Buffer.BlockCopy(newData, (int)(x * FLASH_READING_SIZE), reading, 0, (int)FLASH_READING_SIZE);
                    readings[x] = new SensorStorageReadings(reading);
                }
            }
            return readings;
        }

        // Check if address is at the start of a flash block
        private Boolean isBlockStart(UInt32 addr)
        {
            // A block start always holds a header, never a reading.
            if (addr % FLASH_BLOCK_SIZE == 0)
                return true;
            else
                return false;
        }

        private void nextReadingAddress(ref UInt32 addr)
        {
            addr += FLASH_READING_SIZE;
            // Check if wrap around time is needed
            if (addr >= FLASH_SIZE)
            {
                addr = 0;
            }
        }

        // Implementing Dispose()
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// No resources are held, so disposal only records that it ran.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposed)
                return;
            disposed = true;
        }

        #endregion

    }
}
