/*
 * A TCP session with one clock at its address and ClockPort. Each request is one tab-separated
 * line answered by a line starting OK or ERR: LOGIN, INFO, GET, SET, PUT (followed by the raw
 * file bytes) and REBOOT. Every call runs on a pool thread and returns a task, so it can be
 * waited on from the worker without blocking the UI; cancellation ends the call with CANCELLED.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Comms
{
    enum Result
    {
        SUCCESS,
        FAILED,
        CANCELLED
    }

    enum RebootLevel
    {
        COLD,
        WARM
    }

    class ClockConnection
    {
        public bool BroadcastOK;
        public ClockConnectionInfo connectionInfo;

        private TcpClient client;
        private NetworkStream stream;
        private readonly object sync = new object();

        /// <summary>
        /// Points the connection at a clock; the socket is made on the next request.
        /// </summary>
        public void Open(ClockConnectionInfo info)
        {
            lock (sync)
            {
                Drop();
                connectionInfo = info;
            }
        }

        public Task RefreshMetadata(CancellationToken ct)
        {
            return Run(ct, () =>
            {
                string reply = Request("INFO", null, null, ct);
                ClockConnectionInfo info = reply.StartsWith("OK\t") ? ClockConnectionInfo.Parse(reply.Substring(3)) : null;
                connectionInfo.update_login_info(info);
                return Result.SUCCESS;
            });
        }

        public Task Close(CancellationToken ct)
        {
            return Task.Run(() => { lock (sync) Drop(); });
        }

        public Task<Result> Login(string username, string authPass, string privPass, CancellationToken ct)
        {
            return Run(ct, () => Request(string.Join("\t", "LOGIN", username, authPass, privPass), null, null, ct) == "OK" ? Result.SUCCESS : Result.FAILED);
        }

        /// <summary>
        /// Fills each element of the set with the clock's value for its key.
        /// </summary>
        public Task<KAV.ReqStatus> Get(KAV.KavSet kav, CancellationToken ct)
        {
            return Status(ct, () =>
            {
                string reply = Request("GET\t" + string.Join("\t", kav.Keys), null, null, ct);
                if (reply.StartsWith("OK"))
                    foreach (string pair in reply.Split('\t'))
                    {
                        int eq = pair.IndexOf('=');
                        if (eq > 0) kav[pair.Substring(0, eq)] = new KAV.KavElement(pair.Substring(eq + 1));
                    }
                return reply;
            });
        }

        public Task<KAV.ReqStatus> Set(KAV.KavSet kav, CancellationToken ct)
        {
            StringBuilder line = new StringBuilder("SET");
            foreach (var pair in kav) line.AppendFormat("\t{0}={1}", pair.Key, pair.Value.Value);
            return Status(ct, () => Request(line.ToString(), null, null, ct));
        }

        /// <summary>
        /// Sends a file to the clock, reporting bytes sent and total through progress.
        /// </summary>
        public Task<Result> PutFile(string name, byte[] data, Action<int, int> progress, CancellationToken ct)
        {
            data = data ?? new byte[0];
            return Run(ct, () => Request(string.Format("PUT\t{0}\t{1}", name, data.Length), data, progress, ct) == "OK" ? Result.SUCCESS : Result.FAILED);
        }

        public Task<Result> Reboot(RebootLevel level, CancellationToken ct)
        {
            return Run(ct, () => Request("REBOOT\t" + level, null, null, ct) == "OK" ? Result.SUCCESS : Result.FAILED);
        }

        private Task<Result> Run(CancellationToken ct, Func<Result> work)
        {
            return Task.Run(() =>
            {
                lock (sync)
                {
                    try
                    {
                        if (ct.IsCancellationRequested) return Result.CANCELLED;
                        return work();
                    }
                    catch (Exception)
                    {
                        Drop();
                        return ct.IsCancellationRequested ? Result.CANCELLED : Result.FAILED;
                    }
                }
            });
        }

        private Task<KAV.ReqStatus> Status(CancellationToken ct, Func<string> work)
        {
            KAV.ReqStatus status = KAV.ReqStatus.EIO;
            return Run(ct, () =>
            {
                string reply = work();
                if (reply.StartsWith("OK")) status = KAV.ReqStatus.ENOERR;
                else if (!Enum.TryParse(reply.Substring(reply.IndexOf('\t') + 1), out status)) status = KAV.ReqStatus.EIO;
                return Result.SUCCESS;
            }).ContinueWith(t => t.Result == Result.CANCELLED ? KAV.ReqStatus.ECANCELED : t.Result == Result.FAILED ? KAV.ReqStatus.EIO : status);
        }

        /// <summary>
        /// Sends one request line (and payload) and returns the answer line.
        /// </summary>
        private string Request(string line, byte[] payload, Action<int, int> progress, CancellationToken ct)
        {
            if (client == null)
            {
                client = new TcpClient();
                if (!client.ConnectAsync(connectionInfo.RemoteAddress, CommsSettings.ClockPort).Wait(5000)) throw new IOException("connect timeout");
                stream = client.GetStream();
                stream.ReadTimeout = 30000;
            }
            using (ct.Register(() => client.Close()))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
                stream.Write(bytes, 0, bytes.Length);
                for (int sent = 0; payload != null && sent < payload.Length;)
                {
                    int chunk = Math.Min(4096, payload.Length - sent);
                    stream.Write(payload, sent, chunk);
                    sent += chunk;
                    progress?.Invoke(sent, payload.Length);
                }
                StringBuilder reply = new StringBuilder();
                int b;
                while ((b = stream.ReadByte()) != '\n')
                {
                    if (b < 0) throw new IOException("connection closed");
                    reply.Append((char)b);
                }
                return reply.ToString();
            }
        }

        private void Drop()
        {
            client?.Close();
            client = null;
            stream = null;
        }
    }

    /// <summary>
    /// RCM cards (protocol 128), which take TCG clock firmware as one combined image.
    /// </summary>
    class ClockConnectionRCM : ClockConnection
    {
        /// <summary>
        /// The loader's length and bytes, then the clock's length and bytes; a missing part has
        /// length 0.
        /// </summary>
        public static byte[] combine_tcg_firmware(byte[] loader, byte[] clock)
        {
            MemoryStream combined = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(combined);
            foreach (byte[] part in new byte[][] { loader ?? new byte[0], clock ?? new byte[0] })
            {
                writer.Write(part.Length);
                writer.Write(part);
            }
            return combined.ToArray();
        }
    }

    /// <summary>
    /// IRIG-B cards (protocol 1), which only take a cold reboot.
    /// </summary>
    class ClockConnectionIRIGB : ClockConnection
    {
    }
}
