/*
 * Checks the globalclass calls that depend on the machine rather than on the program's files.
 * checkOnline is tested against a one-request HTTP listener on loopback. net35 is tested against a
 * registry key that the test adds and then removes. getNetworkInfo is compared with the default
 * routes reported by the ip command.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using WiFi_TH;
using Xunit;

namespace WiFi_TH.Tests
{
    /// <summary>
    /// What globalclass asks of this machine: an address online, the registry, the gateways.
    /// </summary>
    public class NetworkTests
    {
        [Fact]
        public void CheckOnlineReachesAGivenAddress()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint to
            // build the URL.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/";
            // Serves a single connection: it reads up to 4096 bytes of the request unparsed, then
            // replies 200 with a two-byte body.
            Thread answer = new Thread(() =>
            {
                using (TcpClient client = server.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    stream.Read(new byte[4096], 0, 4096);
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 2\r\n\r\nok");
                    stream.Write(reply, 0, reply.Length);
                }
            });
            answer.Start();

            Assert.True(globalclass.checkOnline(url));
            // Join waits until the reply is sent before the listener stops.
            answer.Join();
            server.Stop();
            // With the listener stopped, the same URL is refused and checkOnline gives false.
            Assert.False(globalclass.checkOnline(url));
        }

        [Fact]
        public void Net35ReadsTheSetupKey()
        {
            const string key = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v3.5";
            // The key is expected to be absent at the start.
            Assert.False(globalclass.net35());
            Registry.LocalMachine.CreateSubKey(key).SetValue("Version", "3.5.30729.4926");
            try
            {
                Assert.True(globalclass.net35());
            }
            finally
            {
                // Removes the key even when the assertion fails, so later runs start without it.
                Registry.LocalMachine.DeleteSubKeyTree(key);
            }
        }

        [Fact]
        public void GetNetworkInfoGivesTheDefaultGateways()
        {
            ArrayList expected = new ArrayList();
            // The expected list is built independently from the output of ip -4 route show
            // default.
            Process ip = Process.Start(new ProcessStartInfo("ip", "-4 route show default") { RedirectStandardOutput = true, UseShellExecute = false });
            foreach (string line in ip.StandardOutput.ReadToEnd().Split('\n'))
            {
                string[] words = line.Split(' ');
                // Each line of the form "default via ADDRESS ..." gives ADDRESS, in output order,
                // so the comparison checks order as well.
                if (words.Length > 2 && words[0] == "default" && words[1] == "via")
                    expected.Add(words[2]);
            }
            ip.WaitForExit();

            Assert.Equal(expected, globalclass.getNetworkInfo());
        }
    }
}
