/*
 * Controls an irrigation controller over HTTP. Each hex command string is wrapped in a JSON
 * "tunnelSip" request, encrypted with RainBirdCrypto and posted to /stick, and the decrypted reply
 * data is checked for an expected acknowledgement prefix. Link tears down any earlier session,
 * reads the model, serial number and firmware, builds the zone map from a bitmask, reads status
 * once and then starts polling. Status reads, zone commands and rain-delay changes all run under
 * statusLock, so a poll never interleaves with a command; the HTTP client is used under httpLock,
 * and the zone map and grace timer are guarded by zonesLock. After each acknowledged command, a
 * one-shot timer triggers a fresh status read. Zone changes reach the host through onUpdate and
 * controller-wide changes through onStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Crestron.SimplSharp;
using Newtonsoft.Json;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Rain Bird Wi-Fi irrigation controller.
    ///
    /// Each command is posted to the controller as an encrypted JSON request; the reply is decrypted and
    /// its data checked against the expected acknowledgement.
    /// </summary>
    public class SOLNOTECRainBird : SOLNOTECBaseActions
    {
        #region Constants

        /// <summary>
        /// Default HTTP port; httpBase leaves it out of the URL.
        /// </summary>
        public const int cPort = 80;
        public const int cMaxZones = 32;
        /// <summary>
        /// Upper bound for a zone run, which also keeps the minutes within the two hex digits of
        /// the start command; runProgram reuses it as its program bound.
        /// </summary>
        public const int cMaxMinutes = 255;
        /// <summary>
        /// Rain delays are clamped to 0..14 days before sending.
        /// </summary>
        public const int cMaxDelayDays = 14;
        /// <summary>
        /// Seconds between an acknowledged command and the follow-up status read.
        /// </summary>
        public const int cReadSeconds = 3;
        /// <summary>
        /// Number of attempts postCommand makes while the controller keeps answering 503.
        /// </summary>
        public const int cBusyTries = 3;
        /// <summary>
        /// Timeout given to the long-lived client in Link; checkLogin uses its own 4 seconds.
        /// </summary>
        public const int cTimeoutSeconds = 10;

        #endregion

        #region Actions

        /// <summary>
        /// Raised when online state, rain delay or rain-sensor values change, and after a rain
        /// delay is set; per-zone changes go through onUpdate instead.
        /// </summary>
        public Action onStatus;

        #endregion

        #region Fields

        string name = SOLNOTECStrings.Manufacturer;
        int modelId = 0;
        string protocolVersion = string.Empty;
        int rainDelayDays = 0;
        bool rainSensorWet = false;
        bool rainSensor = false;
        /// <summary>
        /// Read only when beginPolling runs, so a new value takes effect at the next Link.
        /// </summary>
        int pollSeconds = 60;

        /// <summary>
        /// zonesLock guards zoneMap and graceTimer, httpLock guards client and each request/reply
        /// exchange, and statusLock serializes status reads with state-changing commands.
        /// </summary>
        readonly object zonesLock = new object();
        readonly object httpLock = new object();
        readonly object statusLock = new object();

        /// <summary>
        /// Keyed by the 1-based zone numbers that zoneNumbers decodes.
        /// </summary>
        Dictionary<int, RainBirdZone> zoneMap = new Dictionary<int, RainBirdZone>();

        /// <summary>
        /// Kept so that every later request is encrypted with the password given to Link.
        /// </summary>
        string linkPassword = string.Empty;

        SOLNOTECHttp client;
        SOLNOTECPolling polling;
        SOLNOTECTimer graceTimer;

        /// <summary>
        /// Incremented inside httpLock before each request, so every payload carries a new id.
        /// </summary>
        int requestId = 0;
        /// <summary>
        /// Set by setOffline so that the next successful status read reports every zone and the
        /// status again.
        /// </summary>
        bool wentOffline = false;
        /// <summary>
        /// True when the last postCommand got any HTTP status. runCommand uses it to raise onError
        /// only when the controller replied without the expected ack. It is volatile because it is
        /// read outside httpLock.
        /// </summary>
        volatile bool lastAnswered = false;

        #endregion

        #region Properties

        public string Name
        {
            get { return name; }
            private set { name = value; }
        }

        public int ModelId
        {
            get { return modelId; }
            private set { modelId = value; }
        }

        public string ProtocolVersion
        {
            get { return protocolVersion; }
            private set { protocolVersion = value; }
        }

        public int RainDelayDays
        {
            get { return rainDelayDays; }
            private set { rainDelayDays = value; }
        }

        public bool isRainSensorWet
        {
            get { return rainSensorWet; }
            private set { rainSensorWet = value; }
        }

        public bool hasRainSensor
        {
            get { return rainSensor; }
            private set { rainSensor = value; }
        }

        public override int pollingSeconds
        {
            get { return pollSeconds; }
            set { pollSeconds = value; }
        }

        /// <summary>
        /// Returns a copy taken under zonesLock, so callers can iterate it while readZones adds
        /// zones or Dispose replaces the map.
        /// </summary>
        public Dictionary<int, RainBirdZone> Zones
        {
            get
            {
                lock (zonesLock)
                {
                    return new Dictionary<int, RainBirdZone>(zoneMap);
                }
            }
        }

        #endregion

        #region Constructors

        public SOLNOTECRainBird()
        {

        }

        #endregion

        #region Overrides

        public override string ToString()
        {
            return Name + ": " + Address;
        }

        #endregion

        #region Console

        /// <summary>
        /// Passes the sink to the current client, the poller and every existing zone. Zones,
        /// clients and pollers created later take onConsole when they are built.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;

            onConsole?.Invoke("set console");

            if (client != null)
            {
                client.onConsole = console;
            }

            if (polling != null)
            {
                polling.onConsole = console;
            }

            foreach (RainBirdZone zone in Zones.Values)
            {
                zone.onConsole = console;
            }
        }

        #endregion

        #region Login

        //** returns null when the adapter was not reachable (unanswered)
        public bool? checkLogin(string address, string password, int port = cPort)
        {
            // Uses a throwaway client with a 4 second timeout and leaves any current link
            // untouched. Besides the unreachable case, it also returns null on 503, on any other
            // failed status and on an exception. A 403 gives false. Otherwise the result is
            // whether the reply decrypts to text starting with the JSON prefix, so a wrong
            // password that is not rejected with 403 still gives false.
            onConsole?.Invoke("checkLogin - " + address + ":" + port);

            try
            {
                using (SOLNOTECHttp http = new SOLNOTECHttp(false, true))
                {
                    http.onConsole = onConsole;
                    http.onException = onException;

                    if (!http.Link(httpBase(address, port), 4, SOLNOTECStrings.TextPlainContentType))
                    {
                        return null;
                    }

                    // The request id is fixed at 1, and the shared requestId counter is not
                    // touched.
                    byte[] message = RainBirdCrypto.encrypt(cmdPayload(1, "02"), password ?? string.Empty);

                    byte[] reply = http.postBytes("/stick", message, null, SOLNOTECStrings.JsonContentType);

                    if (!http.Answered)
                    {
                        return null;
                    }

                    if (http.Status == 403)
                    {
                        return false;
                    }

                    if (http.Status == 503)
                    {
                        return null;
                    }

                    if (!http.Succeeded)
                    {
                        return null;
                    }

                    //** a decrypted reply with a JSON body proves the password
                    string decrypted = RainBirdCrypto.decrypt(reply, password ?? string.Empty);

                    return decrypted != null && decrypted.StartsWith(SOLNOTECStrings.JsonValuePrefix, StringComparison.Ordinal);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("checkLogin", ex);
            }

            return null;
        }

        #endregion

        #region Link

        public bool Link(string address, string password, int port = cPort)
        {
            onConsole?.Invoke("Linking to " + address + ":" + port + "...");

            try
            {
                // Tearing down first stops the old poller, timers and client, so relinking never
                // leaves two pollers running.
                Dispose();

                Address = address?.Trim() ?? string.Empty;
                linkPassword = password ?? string.Empty;

                isLinked = false;

                // An empty or all-blank address fails before any client is created.
                if (Address == string.Empty)
                {
                    onInvalidIP?.Invoke();

                    return false;
                }

                client = new SOLNOTECHttp(false, true);
                client.onConsole = onConsole;
                client.onException = onException;

                if (!client.Link(httpBase(Address, port), cTimeoutSeconds, SOLNOTECStrings.TextPlainContentType))
                {
                    onInvalidIP?.Invoke();

                    return false;
                }

                onBegin?.Invoke();

                // The && chain stops at the first failed step. For example, if readModel fails, no
                // zones are read and polling does not start, but onEnd is still raised.
                bool linked = readModel() && readZones() && readStatus();

                if (linked)
                {
                    isLinked = true;

                    beginPolling();
                }

                onEnd?.Invoke();

                return linked;
            }
            catch (Exception ex)
            {
                onException?.Invoke("Link", ex);
            }

            return false;
        }

        static string httpBase(string address, int port)
        {
            string ip = (address ?? string.Empty).Trim();

            if (port != cPort && port > 0)
            {
                return "http://" + ip + ":" + port;
            }

            return "http://" + ip;
        }

        #endregion

        #region RPC

        /// <summary>
        /// Fails only when the first reply is missing or shorter than 10 characters. The serial and
        /// firmware reads are optional, and each keeps its previous value when its reply is short
        /// or missing.
        /// </summary>
        bool readModel()
        {
            onConsole?.Invoke("readModel");

            string reply = postCommand("02", "82");

            if (reply == null || reply.Length < 10)
            {
                return false;
            }

            // Characters 0-1 hold the ack prefix that postCommand checked, so fields start at
            // index 2: four hex digits of model id, then two two-digit parts of the protocol
            // version, e.g. "0203" at 6..9 gives "2.3".
            ModelId = parseHex(reply, 2, 4);
            Model = modelName(ModelId);
            ProtocolVersion = parseHex(reply, 6, 2) + "." + parseHex(reply, 8, 2);
            Name = SOLNOTECStrings.Manufacturer + SOLNOTECStrings.ValueSeparator + Model;

            string serial = postCommand("020b", "8b");

            if (serial != null && serial.Length >= 18)
            {
                // The serial number is kept as the 16 raw hex characters after the ack, not
                // parsed.
                SerialNumber = serial.Substring(2, 16);
            }

            string firmware = postCommand("0a", "8a");

            if (firmware != null && firmware.Length >= 10)
            {
                // Three hex fields printed in decimal, e.g. "01", "02", "0010" give "1.2.16".
                FirmwareVersion = parseHex(firmware, 2, 2) + "." + parseHex(firmware, 4, 2) + "." + parseHex(firmware, 6, 4);
            }

            onConsole?.Invoke("model=" + Model + " id=" + ModelId + " version=" + ProtocolVersion + " serial=" + SerialNumber + " firmware=" + FirmwareVersion);

            return true;
        }

        /// <summary>
        /// Zones are only ever added: numbers already in the map keep their objects, and zones
        /// missing from a later bitmask stay in the map, so onAdd fires once per new zone.
        /// </summary>
        bool readZones()
        {
            onConsole?.Invoke("readZones");

            string reply = postCommand("11", "91");

            if (reply == null || reply.Length < 12)
            {
                return false;
            }

            // Characters 4-11 hold four bitmask bytes, skipping the ack and the byte after it.
            string bitmask = reply.Substring(4, 8);

            foreach (int number in zoneNumbers(bitmask))
            {
                RainBirdZone zone;

                lock (zonesLock)
                {
                    zoneMap.TryGetValue(number, out zone);
                }

                if (zone == null)
                {
                    zone = new RainBirdZone(this, number);
                    zone.onConsole = onConsole;
                    zone.onException = onException;

                    lock (zonesLock)
                    {
                        zoneMap[number] = zone;
                    }

                    onAdd?.Invoke(zone);
                }
            }

            return true;
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Teardown runs in order. Polling stops first so no new read starts, then the grace timer
        /// and each zone's state timer, then the map. The client goes last, under httpLock, so a
        /// request in progress finishes before disposal; postCommand then sees a null client and
        /// returns null. Link also calls this on an instance that may never have linked.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke("Dispose");

            try
            {
                if (polling != null)
                {
                    polling.Dispose();
                    polling = null;
                }

                lock (zonesLock)
                {
                    if (graceTimer != null)
                    {
                        graceTimer.Dispose();
                        graceTimer = null;
                    }
                }

                foreach (RainBirdZone zone in Zones.Values)
                {
                    zone.releaseTimer();
                }

                lock (zonesLock)
                {
                    zoneMap = new Dictionary<int, RainBirdZone>();
                }

                lock (httpLock)
                {
                    if (client != null)
                    {
                        client.Dispose();
                        client = null;
                    }
                }

                isLinked = false;
            }
            catch (Exception ex)
            {
                onException?.Invoke("Dispose", ex);
            }
        }

        #endregion

        #region Timers

        void beginPolling()
        {
            onConsole?.Invoke("beginPolling - " + pollingSeconds + " seconds");

            // The poller calls onPollExpired each period.
            polling = new SOLNOTECPolling();
            polling.onConsole = onConsole;
            polling.onException = onException;
            polling.onTimedout = onPollExpired;
            polling.Start(pollingSeconds);
        }

        /// <summary>
        /// Tells the poller whether the read worked through Succeeded or Failed; onStatusGrace does
        /// the same after commands.
        /// </summary>
        void onPollExpired()
        {
            onConsole?.Invoke("onPollExpired - " + wentOffline);

            if (readStatus())
            {
                polling?.Succeeded();
                return;
            }

            polling?.Failed();
        }

        #endregion

        #region Status

        void setOffline()
        {
            onConsole?.Invoke("setOffline - " + isOnline);

            try
            {
                wentOffline = true;

                // Only zones still marked available are flipped and reported, so repeated failures
                // do not repeat updates.
                List<RainBirdZone> zones = Zones.Values.Where(z => z.isAvailable).ToList();

                bool wasOnline = isOnline;
                isOnline = false;

                foreach (RainBirdZone zone in zones)
                {
                    zone.isAvailable = false;

                    onUpdate?.Invoke(zone);
                }

                // onStatus fires only on the online-to-offline transition.
                if (wasOnline)
                {
                    onStatus?.Invoke();
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("setOffline", ex);
            }
        }

        public bool readStatus()
        {
            onConsole?.Invoke("readStatus");

            // statusLock keeps a poll, a grace read and a zone or rain-delay command from
            // overlapping.
            lock (statusLock)
            {
                return readStatusLocked();
            }
        }

        bool readStatusLocked()
        {
            onConsole?.Invoke("readStatusLocked");

            try
            {
                if (client == null)
                {
                    return false;
                }

                // Only the zone-state reply decides online or offline; a failed rain-delay or
                // sensor read leaves those values unchanged.
                string zoneState = postCommand("07", "87");

                if (zoneState == null || zoneState.Length < 12)
                {
                    // A null reply because Dispose cleared the client does not mark the controller
                    // offline.
                    if (client != null)
                    {
                        setOffline();
                    }

                    return false;
                }

                string rainDelay = postCommand("06", "86");
                string sensor = postCommand("09", "89");

                // If Dispose cleared the client while the requests ran, it stops here without
                // touching any state.
                if (client == null)
                {
                    return true;
                }

                // Starts true after an offline spell or on the first read, so onStatus fires and
                // every zone is reported once.
                bool changed = wentOffline || !isOnline;

                wentOffline = false;
                isOnline = true;

                // Same bitmask layout as readZones, at characters 4-11.
                HashSet<int> inUse = new HashSet<int>(zoneNumbers(zoneState.Substring(4, 8)));

                foreach (RainBirdZone zone in Zones.Values)
                {
                    bool zoneChanged = !zone.isAvailable || changed;

                    zone.isAvailable = true;

                    bool active = inUse.Contains(zone.Number);

                    // A zone already on and still active gets -1, which keeps its running timer. A
                    // zone that has just turned active gets 0, which clears any timer without
                    // starting one. Inactive zones also get 0.
                    if (zone.applyState(active, (active && zone.isOn) ? -1 : 0))
                    {
                        zoneChanged = true;
                    }

                    if (zoneChanged)
                    {
                        onUpdate?.Invoke(zone);
                    }
                }

                if (rainDelay != null && rainDelay.Length >= 6)
                {
                    // Four hex digits, e.g. "000A" at 2..5 gives 10 days.
                    int days = parseHex(rainDelay, 2, 4);

                    if (days != RainDelayDays)
                    {
                        RainDelayDays = days;

                        changed = true;
                    }
                }

                if (sensor != null && sensor.Length >= 4)
                {
                    // Any non-zero byte at 2..3 counts as wet. The first successful reading sets
                    // hasRainSensor and counts as a change even when dry.
                    bool wet = parseHex(sensor, 2, 2) != 0;

                    if (!hasRainSensor || wet != isRainSensorWet)
                    {
                        hasRainSensor = true;
                        isRainSensorWet = wet;

                        changed = true;
                    }
                }

                onConsole?.Invoke("zones in use: " + string.Join(",", inUse) + " rain delay: " + RainDelayDays + " rain sensor wet: " + isRainSensorWet);

                if (changed)
                {
                    onStatus?.Invoke();
                }

                return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke("readStatus", ex);
            }

            return false;
        }

        #endregion

        #region Zones

        public void startZone(int number, int minutes)
        {
            // Unknown zone numbers are ignored. Minutes are clamped to 1..255, so 0 becomes 1 and
            // 300 becomes 255.
            onConsole?.Invoke("startZone - " + number + " for " + minutes + " minutes");

            try
            {
                RainBirdZone zone;

                lock (zonesLock)
                {
                    zoneMap.TryGetValue(number, out zone);
                }

                if (zone == null)
                {
                    return;
                }

                int clamped = Math.Max(1, Math.Min(minutes, cMaxMinutes));

                lock (statusLock)
                {
                    // Zone 3 for 20 minutes sends "020314", and the reply must carry "82" after
                    // the "01" prefix.
                    if (!runCommand("02" + number.ToString("X2") + clamped.ToString("X2"), "82"))
                    {
                        return;
                    }

                    // After the ack, every other zone is marked off, as starting one zone replaces
                    // any running zone; only the zones that changed are reported.
                    foreach (RainBirdZone other in Zones.Values.Where(z => z != zone))
                    {
                        if (other.applyState(false, 0))
                        {
                            onUpdate?.Invoke(other);
                        }
                    }

                    // Starts the local off-timer, e.g. 20 minutes gives 1200 seconds plus the
                    // zone's grace time.
                    zone.applyState(true, clamped * 60);
                }

                // Reported even when applyState saw no change, so the host always gets a
                // confirmation.
                onUpdate?.Invoke(zone);
            }
            catch (Exception ex)
            {
                onException?.Invoke("startZone", ex);
            }
        }

        public void stopZone(int number)
        {
            // A zone that is not on is just re-reported without a command. Otherwise the stop-all
            // command is sent, which turns off whichever zone is running.
            onConsole?.Invoke("stopZone - " + number);

            try
            {
                RainBirdZone zone;

                lock (zonesLock)
                {
                    zoneMap.TryGetValue(number, out zone);
                }

                if (zone == null)
                {
                    return;
                }

                if (!zone.isOn)
                {
                    onUpdate?.Invoke(zone);

                    return;
                }

                stopAll();
            }
            catch (Exception ex)
            {
                onException?.Invoke("stopZone", ex);
            }
        }

        public void stopAll()
        {
            // The ack for this command is the command code itself. Only zones whose state changes
            // are reported.
            onConsole?.Invoke("stopAll");

            try
            {
                lock (statusLock)
                {
                    if (!runCommand("0c", "0c"))
                    {
                        return;
                    }

                    foreach (RainBirdZone zone in Zones.Values)
                    {
                        if (zone.applyState(false, 0))
                        {
                            onUpdate?.Invoke(zone);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("stopAll", ex);
            }
        }

        #endregion

        #region Rain

        public void setRainDelay(int days)
        {
            // Clamped to 0..14, so 20 becomes 14 and -1 becomes 0, then sent as four hex digits,
            // e.g. 14 gives "18000E". onStatus fires after the ack even when the value is
            // unchanged.
            onConsole?.Invoke("setRainDelay - " + days + " days");

            try
            {
                int clamped = Math.Max(0, Math.Min(days, cMaxDelayDays));

                lock (statusLock)
                {
                    if (!runCommand("18" + clamped.ToString("X4"), "98"))
                    {
                        return;
                    }

                    RainDelayDays = clamped;
                }

                onStatus?.Invoke();
            }
            catch (Exception ex)
            {
                onException?.Invoke("setRainDelay", ex);
            }
        }

        #endregion

        #region Programs

        public void runProgram(int program)
        {
            // The program must fit two hex digits, 0..255; program 2 sends "030002010000". No
            // local state changes; the grace read picks up the result.
            onConsole?.Invoke("runProgram - " + program);

            try
            {
                if (program < 0 || program > cMaxMinutes)
                {
                    return;
                }

                runCommand("0300" + program.ToString("X2") + "010000", "83");
            }
            catch (Exception ex)
            {
                onException?.Invoke("runProgram", ex);
            }
        }

        #endregion

        #region Command

        bool runCommand(string command, string ack)
        {
            // postCommand first requires the data to start with "01", and then characters 2-3 must
            // equal the given ack, e.g. ack "82" needs a reply starting "0182". Failures when the
            // controller was unreachable only reach the console.
            onConsole?.Invoke("runCommand - " + command);

            string reply = postCommand(command, "01");

            if (reply == null || reply.Length < 4 || !string.Equals(reply.Substring(2, 2), ack, StringComparison.OrdinalIgnoreCase))
            {
                if (lastAnswered)
                {
                    onError?.Invoke("missing ack - " + command);
                }

                return false;
            }

            // Each ack restarts a single 3 second grace timer, so a burst of commands leads to one
            // status read 3 seconds after the last. No timer is made once the client is gone.
            lock (zonesLock)
            {
                if (graceTimer != null)
                {
                    graceTimer.Dispose();
                }

                graceTimer = (client != null) ? new SOLNOTECTimer(onStatusGrace, cReadSeconds, false, false) : null;
            }

            return true;
        }

        void onStatusGrace()
        {
            // Reports to the poller just as a scheduled poll does.
            onConsole?.Invoke("onStatusGrace");

            if (readStatus())
            {
                polling?.Succeeded();
                return;
            }

            polling?.Failed();
        }

        #endregion

        #region Internal

        internal void onUpdate_(RainBirdZone zone)
        {
            // Lets a zone raise the controller's onUpdate from its own timeout.
            onConsole?.Invoke("onUpdate_ - " + zone.Number);

            onUpdate?.Invoke(zone);
        }

        string postCommand(string command, string ack)
        {
            // Returns the reply data, or null when the controller is unreachable, rejects the
            // password, sends an unreadable reply or a device error, returns the checksum token,
            // or gives no matching ack.
            onConsole?.Invoke("postCommand - " + command);

            string plaintext = null;
            int status = 0;
            int attempt;
            byte[] reply;
            string reason = string.Empty;

            // Only 503 is retried, up to 3 tries 1 second apart. The sleep runs outside httpLock
            // but blocks the caller, which may hold statusLock.
            for (attempt = 0; attempt < cBusyTries; attempt++)
            {
                lock (httpLock)
                {
                    SOLNOTECHttp http = client;

                    if (http == null)
                    {
                        return null;
                    }

                    byte[] message = RainBirdCrypto.encrypt(cmdPayload(++requestId, command), linkPassword);

                    reply = http.postBytes("/stick", message, null, SOLNOTECStrings.JsonContentType);

                    // Status 0 means no answer. A success with an empty body is also forced to 0
                    // and handled as unreachable.
                    status = http.Answered ? http.Status : 0;
                    reason = http.NoAnswerReason;

                    if (http.Succeeded && reply != null && reply.Length != 0)
                    {
                        plaintext = RainBirdCrypto.decrypt(reply, linkPassword);
                    }
                    else if (http.Succeeded)
                    {
                        status = 0;
                    }
                }

                lastAnswered = status != 0;

                if (status != 503)
                {
                    break;
                }

                onConsole?.Invoke("postCommand - " + command + " - busy, retrying");

                System.Threading.Thread.Sleep(1000);
            }

            // A 403 still present after the retries means the password was rejected.
            if (status == 403)
            {
                onConsole?.Invoke("postCommand - " + command + " - wrong password");
                onInvalidLogin?.Invoke();

                return null;
            }

            if (status == 0)
            {
                onConsole?.Invoke("postCommand - " + command + " - unreachable - " + reason);

                return null;
            }

            if (plaintext == null || !plaintext.StartsWith(SOLNOTECStrings.JsonValuePrefix, StringComparison.Ordinal))
            {
                onConsole?.Invoke("postCommand - " + command + " - " + status + " with no readable reply");

                // A 2xx reply that does not decrypt to JSON is taken as a password mismatch; other
                // statuses just return null.
                if (status >= 200 && status < 300)
                {
                    onInvalidLogin?.Invoke();
                }

                return null;
            }

            RainBirdResult body = null;

            try
            {
                // A parse failure is logged and leaves body null, so the result is empty and fails
                // the ack check for any non-empty ack.
                body = JsonConvert.DeserializeObject<RainBirdResult>(plaintext);
            }
            catch (Exception ex)
            {
                onConsole?.Invoke("postCommand - " + command + " - " + ex.Message);
            }

            if (body?.error != null)
            {
                onConsole?.Invoke("postCommand - " + command + " - device error " + body.error.code + " - " + body.error.message);

                return null;
            }

            string result = body?.result?.data ?? string.Empty;

            onConsole?.Invoke("postCommand - " + command + " - " + result);

            // The checksum token is rejected unless the caller expects it; characters 4-5 of the
            // reply are logged as the rejected code.
            if (result.StartsWith(SOLNOTECStrings.ChecksumFailedToken, StringComparison.Ordinal) && ack != SOLNOTECStrings.ChecksumFailedToken)
            {
                string received = result.Length >= 6 ? result.Substring(4, 2) : string.Empty;

                onConsole?.Invoke("postCommand - " + command + " - controller rejected " + received + " as a bad checksum");

                return null;
            }

            // The ack is matched case-insensitively as a prefix.
            if (!result.StartsWith(ack, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return result;
        }

        #endregion

        #region Helpers

        static string cmdPayload(int id, string command)
        {
            // length is the byte count of the hex command, e.g. "020314" gives 3.
            return "{\"id\":" + id + ",\"method\":\"tunnelSip\",\"params\":" +
                "{\"data\":\"" + command + "\",\"length\":" + (command.Length / 2) + "}}";
        }

        /// <summary>
        /// Returns 0 when the slice runs past the end or is not hex, so short or garbled replies
        /// give zeros instead of exceptions; parseHex("82000A", 2, 4) gives 10.
        /// </summary>
        static int parseHex(string hex, int index, int length)
        {
            int number;

            if (hex.Length < index + length || !int.TryParse(hex.Substring(index, length), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out number))
            {
                return 0;
            }

            return number;
        }

        /// <summary>
        /// Each two-hex-digit byte b with bit i set adds zone b*8+i+1: "05000000" gives zones 1 and
        /// 3, and "00010000" gives zone 9.
        /// </summary>
        internal static List<int> zoneNumbers(string bitmask)
        {
            List<int> numbers = new List<int>();

            for (int b = 0; (b * 2) + 2 <= bitmask.Length; b++)
            {
                int value = parseHex(bitmask, b * 2, 2);

                for (int i = 0; i < 8; i++)
                {
                    if ((value & (1 << i)) != 0)
                    {
                        numbers.Add((b * 8) + i + 1);
                    }
                }
            }

            return numbers;
        }

        /// <summary>
        /// Several ids share a name. Unknown ids fall back to decimal, so 0x20 gives "Rain Bird
        /// (32)".
        /// </summary>
        public static string modelName(int id)
        {
            switch (id)
            {
                case 0x0003: return "ESP-TM2-Indoor";
                case 0x0005: return "ESP-ME";
                case 0x0006: return "ABV";
                case 0x0007: return "ESP-TM2-Outdoor";
                case 0x0008: return "ESP-ME3";
                case 0x0009: return "ESP-TM2-Indoor";
                case 0x000a: return "ESP-ME";
                case 0x000b: return "ESP-TM2-Indoor";
                case 0x000c: return "ESP-ME3-LX";
                case 0x000d: return "ESP-ME";
                case 0x000e: return "ESP-ME3";
                case 0x0010: return "ESP-ME3";
                case 0x0011: return "ESP-TM2-Indoor";
                case 0x0014: return "ESP-ME3 LNK";
                case 0x0015: return "ESP-TM2";
                case 0x0016:
                case 0x0017:
                case 0x0018:
                case 0x0019: return "ESP-ME3-AC";
                case 0x0099: return "ESP-LNK-IN";
                case 0x0100: return "ESP-LNK-IN";
                case 0x0103: return "ESP-TM2 LNK";
                case 0x0107: return "ESP-TM2-Outdoor";
                case 0x010a: return "ESP-ME";
                case 0x0812: return "ATM";
                case 0x0813: return "Smart power supply";
                default: return "Rain Bird (" + id + ")";
            }
        }

        #endregion
    }
}
