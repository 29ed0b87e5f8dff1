using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace WiFi_TH
{
    /// <summary>
    /// The program's link to a sensor over TCP, to globalclass.sensorip on the given port. Each
    /// request is one line: "READ &lt;address&gt; &lt;length&gt;" is answered with that many flash
    /// bytes, "PRODUCT", "NAME" and "MAC" with one line each.
    /// </summary>
    class WiFiSensorComms
    {
        private int m_port;
        private TcpClient m_client;
        private NetworkStream m_stream;

        public WiFiSensorComms(int port)
        {
            m_port = port;
        }

        /// <summary>
        /// The sensor's MAC in the dotted form the database keeps, e.g. 98.8B.AD.01.02.03.
        /// </summary>
        public string MACAddress
        {
            get { return (request("MAC")); }
        }

        public byte[] readFlash(UInt32 address, UInt32 length)
        {
            send("READ " + address.ToString() + " " + length.ToString());
            byte[] data = new byte[length];
            int got = 0;
            while (got < length)
            {
                int n = m_stream.Read(data, got, (int)length - got);
                if (n == 0)
                    throw new IOException("Sensor closed the connection");
                got += n;
            }
            return data;
        }

        /// <summary>
        /// The row of SensorStorage's sensor tables, 0 to 10.
        /// </summary>
        public Byte getProductID()
        {
            return Convert.ToByte(request("PRODUCT"));
        }

        public string readSensorName()
        {
            return request("NAME");
        }

        private void send(string line)
        {
            if (m_client == null)
            {
                m_client = new TcpClient(globalclass.sensorip, m_port);
                m_stream = m_client.GetStream();
            }
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\n");
            m_stream.Write(bytes, 0, bytes.Length);
        }

        private string request(string line)
        {
            send(line);
            StringBuilder answer = new StringBuilder();
            int b;
            while ((b = m_stream.ReadByte()) != '\n')
            {
                if (b < 0)
                    throw new IOException("Sensor closed the connection");
                answer.Append((char)b);
            }
            return answer.ToString();
        }
    }
}
