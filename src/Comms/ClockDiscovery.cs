/*
 * Finds clocks over UDP: "DISCOVER" is sent each second to the configured broadcast address (or
 * to one clock's address) at DiscoveryPort, and every clock answers with its "CLOCK" line.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Comms
{
    class ClockDiscovery
    {
        /// <summary>
        /// Calls callback for each answer whose protocol matches (255 = any) until it returns
        /// true, the time (timeoutMs plus bootDelay seconds) runs out, or ct is cancelled.
        /// </summary>
        public Task FindClocks(byte protocol, string address, int timeoutMs, int bootDelay, Func<ClockConnectionInfo, bool> callback, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                IPEndPoint target = new IPEndPoint(address != null ? IPAddress.Parse(address) : CommsSettings.DiscoveryAddress, CommsSettings.DiscoveryPort);
                byte[] request = Encoding.UTF8.GetBytes("DISCOVER");
                DateTime end = DateTime.Now.AddMilliseconds(timeoutMs + bootDelay * 1000);
                DateTime nextSend = DateTime.MinValue;
                using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
                {
                    udp.EnableBroadcast = true;
                    udp.Client.ReceiveTimeout = 200;
                    while (DateTime.Now < end && !ct.IsCancellationRequested)
                    {
                        if (DateTime.Now >= nextSend)
                        {
                            udp.Send(request, request.Length, target);
                            nextSend = DateTime.Now.AddSeconds(1);
                        }
                        ClockConnectionInfo info;
                        try
                        {
                            IPEndPoint from = null;
                            info = ClockConnectionInfo.Parse(Encoding.UTF8.GetString(udp.Receive(ref from)));
                        }
                        catch (SocketException)
                        {
                            continue;
                        }
                        if (info != null && (protocol == 255 || (info.Protocol & protocol) != 0) && callback(info)) break;
                    }
                }
            });
        }

        /// <summary>
        /// True once the clock at address accepts connections again, within ms.
        /// </summary>
        public static Task<bool> AwaitSerialPort(string address, int ms, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                DateTime end = DateTime.Now.AddMilliseconds(ms);
                while (DateTime.Now < end && !ct.IsCancellationRequested)
                {
                    try
                    {
                        using (TcpClient client = new TcpClient())
                            if (client.ConnectAsync(address, CommsSettings.ClockPort).Wait(1000)) return true;
                    }
                    catch (Exception) { }
                    Thread.Sleep(250);
                }
                return false;
            });
        }

        /// <summary>
        /// Asks the clock at info's address for its current info; null when it does not answer.
        /// </summary>
        public Task<ClockConnectionInfo> Ping(ClockConnectionInfo info, int ms, CancellationToken ct)
        {
            ClockConnectionInfo found = null;
            return FindClocks(255, info.RemoteAddress, ms, 0, x =>
            {
                if (x.CompareTo(info) != 0) return false;
                found = x;
                return true;
            }, ct).ContinueWith(t => found);
        }

        /// <summary>
        /// A connection of the class that speaks to the clock's protocol, opened on info.
        /// </summary>
        public ClockConnection GetClockConnection(ClockConnectionInfo info)
        {
            ClockConnection conn;
            if (info.Protocol == 128) conn = new ClockConnectionRCM();
            else if (info.Protocol == 1) conn = new ClockConnectionIRIGB();
            else conn = new ClockConnection();
            conn.Open(info);
            return conn;
        }
    }
}
