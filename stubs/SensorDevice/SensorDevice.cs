// Stand-in for the sensor itself, a device: it keeps a 2 MiB flash in an image file and answers
// WiFiSensorComms' line protocol on 127.0.0.1. It can also log a session into the image from a
// CSV file of raw readings, laid out as the sensor lays them.
//
//   SensorDevice.exe serve <image> <port> <productid> <name> <mac>
//   SensorDevice.exe log <image> <readings.csv> <sample period s> [reason code]
//
// readings.csv rows are "time,reading1,reading2": time in Unix seconds (0 for a reading already
// sent over WiFi), readings as signed 16-bit raw values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SensorDevice
{
    public static class Device
    {
        const int FLASH_SIZE = 2 * 1024 * 1024;
        const int BLOCK_SIZE = 4096;
        const int HEADER_SIZE = 16;
        const int READING_SIZE = 8;
        const int BLOCK_READINGS = 510;

        static int Main(string[] args)
        {
            if (args.Length >= 4 && args[0] == "log")
            {
                Log(args[1], File.ReadAllLines(args[2]), Convert.ToUInt32(args[3]), (ushort)(args.Length > 4 ? Convert.ToUInt16(args[4]) : 0));
                return 0;
            }
            if (args.Length == 6 && args[0] == "serve")
            {
                Serve(args[1], Convert.ToInt32(args[2]), args[3], args[4], args[5]);
                Console.WriteLine("Sensor listening on 127.0.0.1:" + args[2]);
                Thread.Sleep(Timeout.Infinite);
            }
            Console.Error.WriteLine("usage: SensorDevice.exe serve <image> <port> <productid> <name> <mac>");
            Console.Error.WriteLine("       SensorDevice.exe log <image> <readings.csv> <sample period s> [reason code]");
            return 2;
        }

        static byte[] LoadFlash(string image)
        {
            if (File.Exists(image))
                return File.ReadAllBytes(image);
            byte[] flash = new byte[FLASH_SIZE];
            for (int i = 0; i < FLASH_SIZE; i++)
                flash[i] = 0xFF;
            return flash;
        }

        /// <summary>
        /// Logs one session: a NEW header at the first unused block, a CONT header on each block
        /// after it, each block erased before it is written, so the slots after the last reading
        /// stay erased. A header's SampleNo counts the session's readings sent before its block.
        /// </summary>
        public static void Log(string image, string[] rows, uint samplePeriod, ushort reason)
        {
            byte[] flash = LoadFlash(image);
            int block = 0;
            while (BitConverter.ToUInt16(flash, block * BLOCK_SIZE) != 0xFFFF)
                block++;
            uint sent = 0;
            int slot = BLOCK_READINGS;
            bool first = true;
            foreach (string row in rows)
            {
                if (row.Trim() == "")
                    continue;
                if (slot == BLOCK_READINGS)
                {
                    if (!first)
                        block = (block + 1) % (FLASH_SIZE / BLOCK_SIZE);
                    int start = block * BLOCK_SIZE;
                    for (int i = 0; i < BLOCK_SIZE; i++)
                        flash[start + i] = 0xFF;
                    Put(flash, start, BitConverter.GetBytes((ushort)(first ? 1 : 2)));
                    Put(flash, start + 2, BitConverter.GetBytes(reason));
                    Put(flash, start + 4, BitConverter.GetBytes(samplePeriod));
                    Put(flash, start + 8, BitConverter.GetBytes(sent));
                    first = false;
                    slot = 0;
                }
                string[] fields = row.Split(',');
                int addr = block * BLOCK_SIZE + HEADER_SIZE + slot * READING_SIZE;
                uint time = Convert.ToUInt32(fields[0]);
                Put(flash, addr, BitConverter.GetBytes(time));
                Put(flash, addr + 4, BitConverter.GetBytes(Convert.ToInt16(fields[1])));
                Put(flash, addr + 6, BitConverter.GetBytes(Convert.ToInt16(fields[2])));
                if (time == 0)
                    sent++;
                slot++;
            }
            File.WriteAllBytes(image, flash);
        }

        static void Put(byte[] flash, int addr, byte[] bytes)
        {
            Buffer.BlockCopy(bytes, 0, flash, addr, bytes.Length);
        }

        /// <summary>
        /// Listens on 127.0.0.1 (port 0 takes a free one) and answers each client on its own
        /// thread, reading the image afresh for each READ.
        /// </summary>
        public static TcpListener Serve(string image, int port, string productId, string name, string mac)
        {
            if (!File.Exists(image))
                File.WriteAllBytes(image, LoadFlash(image));
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread accept = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (SocketException)
                    {
                        return;     // listener stopped
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                    Thread talk = new Thread(() => Answer(client, image, productId, name, mac));
                    talk.IsBackground = true;
                    talk.Start();
                }
            });
            accept.IsBackground = true;
            accept.Start();
            return listener;
        }

        static void Answer(TcpClient client, string image, string productId, string name, string mac)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.ASCII))
            {
                string line;
                try
                {
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] words = line.Split(' ');
                        byte[] answer;
                        if (words[0] == "READ")
                        {
                            answer = new byte[Convert.ToInt32(words[2])];
                            using (FileStream fs = File.OpenRead(image))
                            {
                                fs.Seek(Convert.ToInt64(words[1]), SeekOrigin.Begin);
                                fs.Read(answer, 0, answer.Length);
                            }
                        }
                        else if (words[0] == "PRODUCT")
                            answer = Encoding.ASCII.GetBytes(productId + "\n");
                        else if (words[0] == "NAME")
                            answer = Encoding.ASCII.GetBytes(name + "\n");
                        else if (words[0] == "MAC")
                            answer = Encoding.ASCII.GetBytes(mac + "\n");
                        else
                            answer = Encoding.ASCII.GetBytes("ERROR\n");
                        stream.Write(answer, 0, answer.Length);
                    }
                }
                catch (IOException)
                {
                    // client went away
                }
            }
        }
    }
}
