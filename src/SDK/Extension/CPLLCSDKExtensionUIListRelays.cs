/*
 * A button list whose buttons are relays: per slot the host gets the commands CommandOn and
 * CommandOff (and "runtime" with a timer, "cycle" with hasCycle), the state "<item><index>.state"
 * as StateOn or StateOff, and the events EventOn and EventOff; with hasAll, "<item>.all.<command>"
 * works every slot. "<item>.tile" shows TileOn while any relay is on.
 */
using System;
using Crestron.DeviceDrivers.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIListRelays : CPLLCSDKExtensionUIButtonList
    {
        public const string RunTimeCommand = "runtime";
        public const string CycleCommand = "cycle";
        public const string StateKey = "state";

        public bool hasCycle;
        public bool hasAll;
        public bool hasTimer;
        public long TimerMax = 60;
        public long TimerDefault = 10;
        public string CommandOn = "on";
        public string CommandOff = "off";
        public string StateOn = "on";
        public string StateOff = "off";
        public string EventOn = "on";
        public string EventOff = "off";
        public string TileOn = string.Empty;

        /// <summary>
        /// Bound by the device list: turn a slot on or off, tell whether it is on, set its run time.
        /// </summary>
        public Action<int, bool> onTurn = null;
        public Func<int, bool> isOn = null;
        public Action<int, long> onTimer = null;

        public CPLLCSDKExtensionUIListRelays(DriverEntity embedded, string coverType, int capacity, string item, int number)
            : base(embedded, coverType, capacity, item, number)
        {
        }

        public void establishActions()
        {
            for (int index = 0; index < number; index++)
            {
                int slot = index;
                embedded.AddCommand(key(slot, CommandOn), value => onTurn?.Invoke(slot, true));
                embedded.AddCommand(key(slot, CommandOff), value => onTurn?.Invoke(slot, false));
                if (hasTimer) embedded.AddCommand(key(slot, RunTimeCommand), value => onTimer?.Invoke(slot, runTime(value)));
                if (hasCycle) embedded.AddCommand(key(slot, CycleCommand), value => onTurn?.Invoke(slot, !(isOn?.Invoke(slot) ?? false)));
            }
            if (!hasAll) return;
            embedded.AddCommand(item + ".all." + CommandOn, value => turnAll(true));
            embedded.AddCommand(item + ".all." + CommandOff, value => turnAll(false));
        }

        public void establishEvents()
        {
            for (int index = 0; index < number; index++)
            {
                embedded.AddEvent(key(index, EventOn));
                embedded.AddEvent(key(index, EventOff));
            }
        }

        /// <summary>
        /// A missing run time gives TimerDefault, and one above TimerMax gives TimerMax.
        /// </summary>
        long runTime(DriverEntityValue? value)
        {
            long minutes;
            if (!long.TryParse(value?.ToString(), out minutes)) return TimerDefault;
            return Math.Min(minutes, TimerMax);
        }

        void turnAll(bool on)
        {
            for (int index = 0; index < number; index++) onTurn?.Invoke(index, on);
        }

        /// <summary>
        /// Null clears the slot's state; raise also tells the host that the slot turned on or off.
        /// </summary>
        public void showState(int index, bool? on, bool raise)
        {
            embedded.SetState(key(index, StateKey), on.HasValue ? (on.Value ? StateOn : StateOff) : (DriverEntityValue?)null);
            if (raise && on.HasValue) embedded.RaiseEvent(key(index, on.Value ? EventOn : EventOff), getName(index) ?? string.Empty);
        }

        public void showTile(bool anyOn, string iconNoneOn)
        {
            embedded.SetState(item + ".tile", anyOn ? TileOn : string.Empty);
            embedded.SetState(item + ".icon", anyOn ? string.Empty : iconNoneOn ?? string.Empty);
        }
    }
}
