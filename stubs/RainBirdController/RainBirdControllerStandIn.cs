/*
 * Stand-in for the Rain Bird Wi-Fi controller, a device: a small HTTP server on 127.0.0.1 that
 * answers POST /stick with encrypted JSON-RPC replies computed from its own state (zones, the
 * running zone, rain delay, rain sensor), using the driver's RainBirdCrypto both ways.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;

namespace RainBirdController
{
    public class RainBirdControllerStandIn : IDisposable
    {
        readonly string password;
        readonly object stateLock = new object();
        readonly List<string> received = new List<string>();
        HttpListener listener;

        public int Port { get; private set; }
        public int Zones { get; set; }
        public int ModelId { get; } = 0x0003;
        public string Serial { get; } = Convert.ToHexString(BitConverter.GetBytes(DateTime.UtcNow.Ticks ^ Environment.ProcessId));
        public int[] Firmware { get; } = { 1, 2, 16 };
        public int RainDelayDays { get; set; }
        public bool RainSensorWet { get; set; }
        public int LastProgram { get; private set; } = -1;
        public Action<string> onCommand;

        int runningZone;
        DateTime runningUntil;

        /// <summary>
        /// Port 0 picks a free port, which Port then holds.
        /// </summary>
        public RainBirdControllerStandIn(int port, string password, int zones)
        {
            this.password = password ?? string.Empty;
            Zones = Math.Max(1, Math.Min(zones, 32));
            Port = port;
            if (Port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
        }

        /// <summary>
        /// Every command received, in order, as hex.
        /// </summary>
        public List<string> Received
        {
            get { lock (stateLock) { return new List<string>(received); } }
        }

        /// <summary>
        /// The zone watering now, or 0.
        /// </summary>
        public int RunningZone
        {
            get { lock (stateLock) { return runningZone != 0 && DateTime.UtcNow < runningUntil ? runningZone : 0; } }
        }

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            HttpListener running = listener;
            new Thread(() => serve(running)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener?.Close();
            listener = null;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Runs a zone for some minutes and stops every other; the controller does this on a
        /// command or by its own schedule.
        /// </summary>
        public void startZone(int zone, int minutes)
        {
            lock (stateLock)
            {
                runningZone = zone;
                runningUntil = DateTime.UtcNow.AddMinutes(minutes);
            }
        }

        public void stopAll()
        {
            lock (stateLock)
            {
                runningZone = 0;
            }
        }

        void serve(HttpListener running)
        {
            while (running.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = running.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    answer(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("controller stand-in: " + ex.Message);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        void answer(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/stick")
            {
                context.Response.StatusCode = 404;
                return;
            }
            MemoryStream body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            string json = RainBirdCrypto.decrypt(body.ToArray(), password);
            JObject request = null;
            try
            {
                request = json != null && json.StartsWith("{") ? JObject.Parse(json) : null;
            }
            catch (JsonException)
            {
            }
            if (request == null)
            {
                context.Response.StatusCode = 403;
                return;
            }
            JObject reply = new JObject { ["jsonrpc"] = "2.0" };
            if ((string)request["method"] == "tunnelSip")
            {
                string command = ((string)request["params"]?["data"] ?? string.Empty).ToUpperInvariant();
                string data = execute(command);
                onCommand?.Invoke(command + " -> " + data);
                reply["result"] = new JObject { ["data"] = data, ["length"] = data.Length / 2 };
            }
            else
            {
                reply["error"] = new JObject { ["code"] = -32601, ["message"] = "method not found" };
            }
            reply["id"] = request["id"];
            byte[] bytes = RainBirdCrypto.encrypt(reply.ToString(Formatting.None), password);
            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/octet-stream";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Answers one tunnelled command, e.g. "020314" runs zone 3 for 20 minutes and gives "0182".
        /// </summary>
        string execute(string command)
        {
            lock (stateLock)
            {
                received.Add(command);
            }
            string code = command.Length >= 2 ? command.Substring(0, 2) : "00";
            switch (command.Length)
            {
                case 2 when code == "02":
                    return "82" + ModelId.ToString("X4") + "0209";
                case 4 when command == "020B":
                    return "8B" + Serial.PadLeft(16, '0').Substring(0, 16);
                case 2 when code == "0A":
                    return "8A" + Firmware[0].ToString("X2") + Firmware[1].ToString("X2") + Firmware[2].ToString("X4");
                case 2 when code == "11":
                    return "9100" + bitmask(zone => zone <= Zones);
                case 2 when code == "07":
                    int running = RunningZone;
                    return "8700" + bitmask(zone => zone == running);
                case 2 when code == "06":
                    return "86" + RainDelayDays.ToString("X4");
                case 2 when code == "09":
                    return "89" + (RainSensorWet ? "01" : "00");
                case 6 when code == "02":
                    int zoneNumber = Convert.ToInt32(command.Substring(2, 2), 16);
                    if (zoneNumber < 1 || zoneNumber > Zones) break;
                    startZone(zoneNumber, Convert.ToInt32(command.Substring(4, 2), 16));
                    return "0182";
                case 2 when code == "0C":
                    stopAll();
                    return "010C";
                case 6 when code == "18":
                    RainDelayDays = Convert.ToInt32(command.Substring(2, 4), 16);
                    return "0198";
                case 12 when code == "03" && command.Substring(2, 2) == "00":
                    LastProgram = Convert.ToInt32(command.Substring(4, 2), 16);
                    return "0183";
            }
            return "00" + code + "01";
        }

        /// <summary>
        /// Four bitmask bytes, zone 1 in bit 0 of the first: zones 1 and 3 give "05000000".
        /// </summary>
        static string bitmask(Func<int, bool> isSet)
        {
            byte[] bytes = new byte[4];
            for (int zone = 1; zone <= 32; zone++)
            {
                if (isSet(zone))
                {
                    bytes[(zone - 1) / 8] |= (byte)(1 << ((zone - 1) % 8));
                }
            }
            return Convert.ToHexString(bytes);
        }
    }
}
