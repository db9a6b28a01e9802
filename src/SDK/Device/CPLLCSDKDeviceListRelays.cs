/*
 * Shows a driver's relays as a relay list in its host. It declares the connection items of the
 * configuration and has the owner build the configuration controller, registers the commands,
 * run timers, standby and events with the host, and reports each slot's name and on/off state,
 * raising EventOn or EventOff when a slot changes.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListRelays : CPLLCSDKDeviceButtonList, IDisposable
    {
        public const string StandbyState = "standby";

        readonly object sync = new object();
        readonly SOLNOTECRelayDevice[] relays;
        readonly long?[] runTimes;
        /// <summary>
        /// What the host was last shown of each slot: null for no relay.
        /// </summary>
        readonly bool?[] shown;
        bool shownAny;

        public Action<string, Exception> onException = null;
        /// <summary>
        /// Called by establishAttributes to declare the driver's own configuration items.
        /// </summary>
        public Action addAttributes = null;
        public string IconNoneOn = string.Empty;
        public bool hasStandby;
        public Action<bool> onStandby = null;
        public Action<int, long> onRunTime = null;

        /// <summary>
        /// names, when given, are the first names of the slots.
        /// </summary>
        public CPLLCSDKDeviceListRelays(ICPLLCOwner owner, SOLNOTECBaseDevice device, string item, int count, string[] names)
            : base(owner, device, item, count)
        {
            relays = new SOLNOTECRelayDevice[List.number];
            runTimes = new long?[List.number];
            shown = new bool?[List.number];
            for (int index = 0; names != null && index < names.Length; index++) List.setName(index, names[index]);
        }

        public CPLLCSDKExtensionUIListRelays List
        {
            get { return (CPLLCSDKExtensionUIListRelays)_list; }
        }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIListRelays(getEmbedded(), getOwner().Settings?.coverType, number, item, number);
        }

        /// <summary>
        /// Host, Port and Password as the settings ask, then the driver's items, then the
        /// configuration controller that hands each apply to func.
        /// </summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            CPLLCSDKDeviceSettings settings = getOwner().Settings;
            CPLLCSDKDefinition nd = getOwner().nd;
            List<ConfigurationItem> items = nd.Args.Definition.Items;
            if (settings.isTcp)
            {
                items.Add(new ConfigurationItem { Id = "Host", Label = "Host", Description = "IP address or host name of the device", Type = "text", DefaultValue = settings.defHost, Required = true });
                nd.addNumber("Port", "Port", "TCP port of the device", settings.defPort, 1, 65535, true, false);
            }
            if (settings.hasPassword)
            {
                items.Add(new ConfigurationItem { Id = "Password", Label = "Password", Description = "Password of the device", Type = "password", DefaultValue = settings.defPassword });
            }
            addAttributes?.Invoke();
            getOwner().establishConfiguration(func);
        }

        public void establishProperties()
        {
            refreshNames();
            setStandby(false);
        }

        /// <summary>
        /// Binds the list's commands to the relays and the run timer.
        /// </summary>
        public void Link()
        {
            List.onTurn = turn;
            List.isOn = index => relay(index)?.isOn == true;
            List.onTimer = runTime;
        }

        public void establishActions()
        {
            List.establishActions();
            if (hasStandby) getEmbedded().AddCommand(StandbyState, value => standby(value));
        }

        public void establishEvents()
        {
            List.establishEvents();
        }

        /// <summary>
        /// Gives every slot its run time again, the one the host set or the timer's default.
        /// </summary>
        public void RetrieveAttributes()
        {
            if (!List.hasTimer) return;
            for (int index = 0; index < List.number; index++) onRunTime?.Invoke(index, runTimes[index] ?? List.TimerDefault);
        }

        /// <summary>
        /// The next update shows every slot afresh, without events.
        /// </summary>
        public void handleInitialization()
        {
            lock (sync)
            {
                Array.Clear(shown, 0, shown.Length);
                shownAny = false;
            }
        }

        public void setStandby(bool on)
        {
            if (hasStandby) getEmbedded().SetState(StandbyState, on);
        }

        public void setRelay(int index, SOLNOTECRelayDevice relay)
        {
            if (index < 0 || index >= relays.Length) return;
            lock (sync) relays[index] = relay;
        }

        public bool setDeviceName(int index, string name)
        {
            return List.setName(index, name);
        }

        public void refreshNames()
        {
            List.publishNames();
        }

        /// <summary>
        /// Shows each slot whose state changed; a slot that was shown before raises EventOn or EventOff.
        /// </summary>
        public void update()
        {
            lock (sync)
            {
                bool anyOn = false;
                for (int index = 0; index < relays.Length; index++)
                {
                    bool? on = relays[index] == null ? (bool?)null : relays[index].isOn;
                    anyOn |= on == true;
                    if (on == shown[index] && shownAny) continue;
                    List.showState(index, on, shownAny && shown[index].HasValue && on.HasValue);
                    shown[index] = on;
                }
                shownAny = true;
                List.showTile(anyOn, IconNoneOn);
            }
        }

        public void updateUIInitialize()
        {
            refreshNames();
            update();
        }

        public void updateUI()
        {
            update();
        }

        public void Dispose()
        {
            List.onTurn = null;
            List.isOn = null;
            List.onTimer = null;
            lock (sync) Array.Clear(relays, 0, relays.Length);
        }

        SOLNOTECRelayDevice relay(int index)
        {
            lock (sync) return index >= 0 && index < relays.Length ? relays[index] : null;
        }

        void turn(int index, bool on)
        {
            SOLNOTECRelayDevice device = relay(index);
            onConsole?.Invoke("slot " + index + (on ? " on" : " off") + (device == null ? " has no relay" : string.Empty));
            try
            {
                if (device == null) return;
                if (on) device.setClose();
                else device.setOpen();
            }
            catch (Exception ex)
            {
                onException?.Invoke("turn " + index, ex);
            }
        }

        void runTime(int index, long minutes)
        {
            if (index < 0 || index >= runTimes.Length) return;
            runTimes[index] = minutes;
            onRunTime?.Invoke(index, minutes);
        }

        void standby(DriverEntityValue? value)
        {
            bool on = value?.Value is bool flag ? flag : string.Equals(value?.ToString(), "on", StringComparison.OrdinalIgnoreCase);
            onConsole?.Invoke("standby " + on);
            onStandby?.Invoke(on);
        }
    }
}
