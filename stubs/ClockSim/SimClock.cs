/*
 * STAND-IN for a network clock (the device is not part of this project). It answers "DISCOVER"
 * on the discovery port, announces itself when it starts and after a reboot, and serves the
 * tool's TCP protocol on its address: LOGIN, INFO, GET, SET, PUT (stored in a folder) and REBOOT.
 * Settings are --key=value arguments; see the README.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ClockSim
{
    public class SimClock
    {
        private Dictionary<string, string> settings;
        private Dictionary<string, string> keys = new Dictionary<string, string>();
        private List<UdpClient> udp = new List<UdpClient>();
        private List<TcpClient> sessions = new List<TcpClient>();
        private TcpListener listener;
        private volatile bool down = true;
        private volatile bool stopped;

        public SimClock(Dictionary<string, string> settings)
        {
            this.settings = settings;
            keys["ipv4.dhcp.enable"] = Setting("dhcp", "0");
        }

        public static void Main(string[] args)
        {
            Dictionary<string, string> settings = args.Where(a => a.StartsWith("--") && a.Contains('='))
                .ToDictionary(a => a.Substring(2, a.IndexOf('=') - 2), a => a.Substring(a.IndexOf('=') + 1));
            new SimClock(settings).Start();
            Console.WriteLine("Clock running; press Ctrl+C to stop.");
            Thread.Sleep(Timeout.Infinite);
        }

        public string Setting(string key, string fallback = null)
        {
            string value;
            return settings.TryGetValue(key, out value) ? value : fallback;
        }

        private int Port(string key, int fallback)
        {
            return int.Parse(Setting(key, fallback.ToString()));
        }

        public string Folder
        {
            get { return Setting("folder", Path.Combine(Path.GetTempPath(), "clock-" + Setting("serial"))); }
        }

        private string Line
        {
            get { return string.Join("\t", "CLOCK", Setting("protocol", "16"), Setting("broadcast-only", "0"), Setting("address"), Setting("serial"), Setting("name", ""), Setting("model")); }
        }

        public void Start()
        {
            IPAddress address = IPAddress.Parse(Setting("address"));
            foreach (IPAddress bind in new IPAddress[] { IPAddress.Any, address })
            {
                UdpClient client = new UdpClient();
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                client.Client.Bind(new IPEndPoint(bind, Port("discovery-port", 41950)));
                udp.Add(client);
                new Thread(() => Discovery(client)) { IsBackground = true }.Start();
            }
            Up();
        }

        public void Stop()
        {
            stopped = true;
            GoDown();
            udp.ForEach(x => x.Close());
        }

        private void Up()
        {
            listener = new TcpListener(IPAddress.Parse(Setting("address")), Port("clock-port", 41952));
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start(listener);
            down = false;
            using (UdpClient announce = new UdpClient(new IPEndPoint(IPAddress.Parse(Setting("address")), 0)))
            {
                announce.EnableBroadcast = true;
                byte[] bytes = Encoding.UTF8.GetBytes(Line);
                announce.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Parse(Setting("broadcast", "255.255.255.255")), Port("announce-port", 41951)));
            }
        }

        private void GoDown()
        {
            down = true;
            listener?.Stop();
            lock (sessions)
            {
                sessions.ForEach(x => x.Close());
                sessions.Clear();
            }
        }

        private void Reboot()
        {
            new Thread(() =>
            {
                Thread.Sleep(200);
                GoDown();
                Thread.Sleep((int)(double.Parse(Setting("reboot", "2")) * 1000));
                if (!stopped) Up();
            }) { IsBackground = true }.Start();
        }

        private void Discovery(UdpClient client)
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    string request = Encoding.UTF8.GetString(client.Receive(ref from));
                    if (request != "DISCOVER" || down) continue;
                    byte[] reply = Encoding.UTF8.GetBytes(Line);
                    udp[1].Send(reply, reply.Length, from);
                }
            }
            catch (Exception) { }
        }

        private void Accept(object state)
        {
            TcpListener own = (TcpListener)state;
            try
            {
                while (true)
                {
                    TcpClient client = own.AcceptTcpClient();
                    lock (sessions) sessions.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { }
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0) return null;
                line.Append((char)b);
            }
            return line.ToString();
        }

        private void Serve(TcpClient client)
        {
            bool loggedIn = false;
            try
            {
                NetworkStream stream = client.GetStream();
                string line;
                while ((line = ReadLine(stream)) != null)
                {
                    string[] parts = line.Split('\t');
                    string reply = "ERR\tEACCES";
                    bool reboot = false;
                    if (parts[0] == "INFO")
                        reply = "OK\t" + Line;
                    else if (parts[0] == "LOGIN")
                    {
                        loggedIn = parts.Length == 4 && parts[1] == Setting("user", "admin") && parts[2] == Setting("auth", "") && parts[3] == Setting("priv", "");
                        reply = loggedIn ? "OK" : "ERR\tEACCES";
                    }
                    else if (!loggedIn)
                    {
                        if (parts[0] == "PUT") Receive(stream, parts);
                    }
                    else if (parts[0] == "GET")
                    {
                        string[] missing = parts.Skip(1).Where(k => !keys.ContainsKey(k)).ToArray();
                        reply = missing.Length > 0 ? "ERR\tENOENT" : "OK" + string.Concat(parts.Skip(1).Select(k => "\t" + k + "=" + keys[k]));
                    }
                    else if (parts[0] == "SET")
                    {
                        foreach (string pair in parts.Skip(1))
                        {
                            string[] kv = pair.Split(new char[] { '=' }, 2);
                            if (kv[0] == "system.restart" && kv[1] == "255") reboot = true;
                            else keys[kv[0]] = kv[1];
                        }
                        reply = "OK";
                    }
                    else if (parts[0] == "PUT")
                    {
                        byte[] data = Receive(stream, parts);
                        bool refuse = Setting("refuse", "").Split(',').Contains(parts[1]);
                        if (!refuse)
                        {
                            Directory.CreateDirectory(Folder);
                            File.WriteAllBytes(Path.Combine(Folder, parts[1]), data);
                        }
                        reply = refuse ? "ERR\tEIO" : "OK";
                    }
                    else if (parts[0] == "REBOOT")
                    {
                        reboot = true;
                        reply = "OK";
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(reply + "\n");
                    stream.Write(bytes, 0, bytes.Length);
                    if (reboot) Reboot();
                }
            }
            catch (Exception) { }
            client.Close();
        }

        private static byte[] Receive(Stream stream, string[] parts)
        {
            byte[] data = new byte[int.Parse(parts[2])];
            for (int read = 0, n; read < data.Length; read += n)
                if ((n = stream.Read(data, read, data.Length - read)) <= 0) throw new IOException("closed");
            return data;
        }
    }
}
