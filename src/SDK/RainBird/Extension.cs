/*
 * Adapts a networked irrigation controller, reached through SOLNOTECRainBird, to a 32-slot relay
 * list in which each zone is a switch with a run timer and rain delay is standby. Configuration
 * applies rebuild the relay list from the controller's current zones. For link or
 * connection-related steps they also call startLink, which checks the host and credentials and
 * hands the connection to the host's background queue. Controller callbacks for zone add or
 * update, status and invalid login refresh single slots or standby. Relay commands flow back
 * through handleStandby and handleRunTime.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.Support;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.RainBird
{
    public class Extension : CPLLCSDKExtension
    {
        private CPLLCSDKDeviceListRelays _relays;
        private readonly SOLNOTECRainBird _rainBird = new SOLNOTECRainBird();
        /// <summary>
        /// Volatile because it is written by the invalid-login callback and read by linkController
        /// on the link thread. _linkGeneration is incremented by each startLink that goes ahead, so
        /// a failure from an older attempt does not schedule a retry.
        /// </summary>
        private volatile bool _invalidLogin = false;
        private int _linkGeneration;
        public Extension(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(args, resources, createDevice(), createSettings(), "rainbird")
        {
            try
            {
                onConsole?.Invoke($"{nameof(Extension)}: {nameof(isTesting)}={isTesting}");
                _rainBird.onConsole = isTesting ? toConsole : (Action<string>)null;
                _rainBird.onException = this.onException;
                _rainBird.onError = this.onControllerError;
                _rainBird.onInvalidLogin = this.onLoginInvalid;
                _rainBird.onAdd = this.onDeviceChanged;
                _rainBird.onUpdate = this.onDeviceChanged;
                _rainBird.onStatus = this.onStatusChanged;
                // The 32 slots map zone numbers 1 to 32 onto indexes 0 to 31; updateZones and
                // onDeviceChanged use the same limit.
                _relays = new CPLLCSDKDeviceListRelays(this, Device, "switch", SOLNOTECRainBird.cMaxZones, null);
                _relays.onConsole = this.toConsole;
                _relays.onException = this.onException;
                _relays.addAttributes = this.addRelayAttributes;
                _relays.IconNoneOn = "water";
                _relays.hasStandby = true;
                _relays.onStandby = this.handleStandby;
                _relays.onRunTime = this.handleRunTime;
                CPLLCSDKExtensionUIListRelays ui = _relays.List;
                ui.hasCycle = false;
                ui.hasAll = false;
                ui.hasTimer = true;
                // The timer allows up to 120 with a default of 10; applyRunTime also falls back to
                // 10 for a non-positive value.
                ui.TimerMax = 120;
                ui.TimerDefault = 10;
                ui.CommandOn = "irrigate";
                ui.CommandOff = "off";
                ui.StateOn = "watering";
                ui.StateOff = "idle";
                ui.EventOn = "started";
                ui.EventOff = "stopped";
                ui.TileOn = "irrigating";
                // establishAttributes receives this class's ApplyConfigurationItems override, so
                // configuration applies come back through it.
                _relays.establishAttributes(this.ApplyConfigurationItems);
                _relays.establishProperties();
                _relays.Link();
            }
            catch (Exception e)
            {
                onException("constructor failed", e);
            }
        }
        public override void Dispose()
        {
            onConsole?.Invoke("cell");
            // Controller callbacks are cleared before the controller and relays are disposed, so a
            // callback fired during teardown no longer reaches the relay list. base.Dispose runs
            // last and stops background linking.
            _rainBird.onAdd = null;
            _rainBird.onUpdate = null;
            _rainBird.onStatus = null;
            _rainBird.onInvalidLogin = null;
            _rainBird.Dispose();
            _relays?.Dispose();
            base.Dispose();
        }
        public override void debuggingChanged(bool on)
        {
            onConsole?.Invoke($"{nameof(Extension)}: {nameof(on)}={on}");
            _rainBird.setConsole(on ? toConsole : (Action<string>)null);
        }

        private static SOLNOTECBaseDevice createDevice()
        {
            return new SOLNOTECBaseDevice { Name = "Device", URL = "url" };
        }
        private static CPLLCSDKDeviceSettings createSettings()
        {
            return new CPLLCSDKDeviceSettings { isExtension = true, licenseKey = "", isDevice = true, hasActions = true, hasEvents = true, ui = "relays", coverType = "switch", uiTitle = "Device", iconClose = "water", promptScreen = true, promptPin = true, promptTileOnly = true, promptClick = false, promptFields = false, promptAuto = false, promptFeedback = false, promptPolling = false, promptIcons = false, defClick = false, defFeedback = false, defHome = false, defRoom = true, defTileOnly = false, isTcp = true, defHost = "", defPort = SOLNOTECRainBird.cPort, hasPassword = true, defPassword = "" };
        }

        private void addRelayAttributes()
        {
            onConsole?.Invoke($"{nameof(Extension)}: {nameof(addRelayAttributes)}");
            // applyStandby reads the run value as the number of rain delay days.
            nd.addNumber("run", "Run Time (minutes)", "Zone to irrigate and minutes to irrigate", 2, 1, 14, true, false);
            nd.addPollingSeconds(60, 30, 3600, null, null);
        }
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            try
            {
                onConsole?.Invoke($"{nameof(Extension)}: {nameof(action)}={action} {nameof(stepId)}={stepId}");
                // details returns before the base call, so it skips the host's license and
                // first-apply handling.
                if (stepId == "details") return null;
                base.ApplyConfigurationItems(action, stepId, values);
                // With no errors, the relay list is rebuilt from the zones and rain delay the
                // controller already holds, before any new link starts.
                if (eDict.Count == 0)
                {
                    _relays.RetrieveAttributes();
                    _relays.establishActions();
                    _relays.establishEvents();
                    _relays.handleInitialization();
                    updateZones();
                    _relays.setStandby(_rainBird.RainDelayDays > 0);
                    RaiseDefinitionChangedEvent();
                    // Only a Link, or an Update of the basic or polling step, reconnects; other
                    // updates leave the current link alone.
                    if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Link || (action == DataDrivenConfigurationController.ApplyConfigurationAction.Update && (stepId == "basic" || stepId == "polling")))
                    {
                        startLink();
                    }
                    onEnd();
                    onConsole?.Invoke($"{nameof(Extension)}: complete");
                }
            }
            catch (Exception e)
            {
                onException("apply configuration failed", e);
            }
            return (handleApplyConfigurationItemsReturn());
        }

        private void startLink()
        {
            onConsole?.Invoke($"{nameof(Extension)}: {nameof(startLink)}");
            string ip = (nd.getString("Host") ?? string.Empty).Trim();
            int port = (int)nd.getLong("Port");
            string password = nd.getString("Password") ?? string.Empty;
            int polling = nd.getPollingSeconds(null);
            if (port <= 0) port = SOLNOTECRainBird.cPort;
            string linking = string.Format("{0}:{1}:{2}:{3}", ip, port, fingerprint(password), polling);
            if (linking == linkedKey && !_invalidLogin && _rainBird.isLinked) return;
            // A host name that Uri.CheckHostName cannot classify stops any pending retry and is
            // reported as an invalid IP address.
            if (System.Uri.CheckHostName(ip) == UriHostNameType.Unknown)
            {
                linkDone();
                invalidIPAddress();
                return;
            }
            // Only an explicit false from checkLogin counts as bad credentials; a null result
            // still goes on to link.
            bool? login = _rainBird.checkLogin(ip, password, port);
            onConsole?.Invoke($"{nameof(Extension)}: {ip} : {port} result {login}");
            if (login == false)
            {
                linkDone();
                invalidUsernamePassword();
                return;
            }
            // A new generation is taken before linkDone, so an older linkController that fails
            // afterwards sees a mismatch and does not schedule a retry; linkDone also drops the
            // previous backoff.
            int expected = ++_linkGeneration;
            _invalidLogin = false;
            linkDone();
            linkInBackground(linking, Linked);
            void Linked()
            {
                linkController(ip, port, password, polling, linking, expected);
            }
        }
        /// <summary>
        /// The password is hashed with SHA-256 and Base64-encoded so the key, which the host logs,
        /// never holds it in plain text; null is hashed as an empty string.
        /// </summary>
        private static string fingerprint(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)));
            }
        }
        /// <summary>
        /// Runs from the host's background queue or a retry callback. Success, or an invalid login
        /// flagged since this attempt began, ends retrying through linkDone. Any other failure asks
        /// for a retry with the same arguments, but only while no newer startLink has changed
        /// _linkGeneration.
        /// </summary>
        private void linkController(string host, int port, string password, int pollingSeconds, string key, int expectedLinkedGeneration)
        {
            onConsole?.Invoke($"{nameof(Extension)}: {nameof(linkController)}: {host} : {port} : {pollingSeconds}");
            try
            {
                _invalidLogin = false;
                _rainBird.pollingSeconds = pollingSeconds;
                bool result = _rainBird.Link(host, password, port);
                onConsole?.Invoke($"{nameof(Extension)}: {nameof(result)}={result} {nameof(_rainBird)}={_rainBird}");
                if (result || _invalidLogin)
                {
                    linkDone();
                }
                else if (expectedLinkedGeneration == _linkGeneration)
                {
                    linkAgain(LinkAgain);
                    void LinkAgain()
                    {
                        linkController(host, port, password, pollingSeconds, key, expectedLinkedGeneration);
                    }
                }
                // The zone and standby refresh runs whatever the outcome, so the relays show
                // whatever the controller currently reports.
                updateZones();
                _relays.refreshNames();
                _relays.setStandby(_rainBird.RainDelayDays > 0);
                RaiseDefinitionChangedEvent();
                _relays.update();
            }
            catch (Exception e)
            {
                onException("linking failed", e);
            }
        }
        /// <summary>
        /// Fills every slot: slot index holds zone index + 1, and an absent zone leaves a null
        /// relay and name. For example, zones {1, 3} leave slot 1 (zone 2) cleared.
        /// </summary>
        private void updateZones()
        {
            onConsole?.Invoke($"{nameof(Extension)}: {nameof(updateZones)}");
            Dictionary<int, RainBirdZone> zones = _rainBird.Zones;
            for (int index = 0; index < SOLNOTECRainBird.cMaxZones; ++index)
            {
                RainBirdZone zone;
                zones.TryGetValue(index + 1, out zone);
                _relays.setRelay(index, zone);
                _relays.setDeviceName(index, zone?.Name);
            }
        }
        private void onDeviceChanged(SOLNOTECBaseDevice d)
        {
            onConsole?.Invoke($"{nameof(Extension)}: {nameof(d)}={d}");
            RainBirdZone zone = d as RainBirdZone;
            // Objects that are not zones, or whose number falls outside 1 to 32, are ignored. When
            // setDeviceName returns true, names and the definition are refreshed as well.
            if (zone == null || zone.Number < 1 || zone.Number > SOLNOTECRainBird.cMaxZones) return;
            _relays.setRelay(zone.Number - 1, zone);
            if (_relays.setDeviceName(zone.Number - 1, zone.Name))
            {
                _relays.refreshNames();
                RaiseDefinitionChangedEvent();
            }
            _relays.update();
        }
        private void onStatusChanged()
        {
            onConsole?.Invoke($"{nameof(Extension)}: {nameof(onStatusChanged)} days={_rainBird.RainDelayDays} isOnline={_rainBird.isOnline}");
            _relays.setStandby(_rainBird.RainDelayDays > 0);
            _relays.update();
        }
        private void applyStandby(bool on)
        {
            onConsole?.Invoke($"{nameof(Extension)}: {nameof(applyStandby)} {on}");
            // Standby on sets a rain delay of the run value in days, raised to at least 1, so a
            // run of 0 gives 1 day; standby off clears the delay with 0. Standby is then set from
            // the controller's RainDelayDays instead of the requested value.
            int days = on ? (int)nd.getLong("run") : 0;
            if (on && (days < 1)) days = 1;
            _rainBird.setRainDelay(days);
            _relays.setStandby(_rainBird.RainDelayDays > 0);
        }
        private void applyRunTime(int number, long minutes)
        {
            onConsole?.Invoke($"{nameof(Extension)}: {nameof(applyRunTime)} number={number} minutes={minutes}");
            RainBirdZone zone;
            // number is a 0-based slot, so zone number + 1 is looked up; an unknown zone is
            // ignored.
            if (!_rainBird.Zones.TryGetValue(number + 1, out zone)) return;
            // Minutes are capped at 255 before the int cast, and a non-positive value becomes 10;
            // 300 gives 255 and 0 gives 10.
            zone.Minutes = minutes > 0 ? (int)Math.Min(minutes, SOLNOTECRainBird.cMaxMinutes) : 10;
        }
        public override void onInitialize()
        {
            onConsole?.Invoke($"{nameof(Extension)}: {nameof(onInitialize)}");
            _relays.updateUIInitialize();
        }
        public override void onUpdate()
        {
            onConsole?.Invoke($"{nameof(Extension)}: {nameof(onUpdate)}");
            _relays.updateUI();
        }
        /// <summary>
        /// Controller errors are only logged.
        /// </summary>
        private void onControllerError(string reason)
        {
            onConsole?.Invoke($"{nameof(Extension)}: {nameof(onControllerError)}: {reason}");
        }
        private void onLoginInvalid()
        {
            onConsole?.Invoke($"{nameof(Extension)}: {nameof(onLoginInvalid)}");
            _invalidLogin = true;
        }

        /// <summary>
        /// handleStandby and handleRunTime are the relay list's callbacks and forward to
        /// applyStandby and applyRunTime.
        /// </summary>
        private void handleStandby(bool on)
        {
            this.applyStandby(on);
        }
        private void handleRunTime(int number, long minutes)
        {
            this.applyRunTime(number, minutes);
        }
    }
}
