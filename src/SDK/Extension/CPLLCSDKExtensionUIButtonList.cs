/*
 * A list of buttons as the host shows it: each button has a name, published as the state
 * "<item><index>.name", and the list's kind is published as "<item>.type".
 */
using System;
using Crestron.DeviceDrivers.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly DriverEntity embedded;
        readonly string[] names;

        public string item { get; }
        public int number { get; }

        /// <summary>
        /// The list holds number buttons, at most capacity.
        /// </summary>
        public CPLLCSDKExtensionUIButtonList(DriverEntity embedded, string coverType, int capacity, string item, int number)
        {
            this.embedded = embedded;
            this.item = item;
            this.number = Math.Max(0, Math.Min(number, capacity));
            names = new string[this.number];
            embedded.SetState(item + ".type", coverType);
        }

        public string key(int index, string name)
        {
            return item + index + "." + name;
        }

        public string getName(int index)
        {
            return index >= 0 && index < number ? names[index] : null;
        }

        /// <summary>
        /// True when the name changed.
        /// </summary>
        public bool setName(int index, string name)
        {
            lock (names)
            {
                if (index < 0 || index >= number || names[index] == name) return false;
                names[index] = name;
                return true;
            }
        }

        public void publishNames()
        {
            for (int index = 0; index < number; index++)
            {
                string name = getName(index);
                embedded.SetState(key(index, "name"), name == null ? (DriverEntityValue?)null : name);
            }
        }
    }
}
