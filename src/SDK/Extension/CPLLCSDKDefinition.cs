/*
 * The configuration items a driver declares, kept in the host's definition, and the values the
 * host last applied to them. A value that was never applied reads as the item's default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKAttribute
    {
        public DriverEntityValue? Value;
        /// <summary>
        /// Whether the last apply gave the item a new value.
        /// </summary>
        public bool Changed;
    }

    public class CPLLCSDKDefinition
    {
        public const string PollingKey = "pollingSeconds";

        readonly Dictionary<string, CPLLCSDKAttribute> attributes;

        public Action<string> onConsole = null;

        public DriverControllerCreationArgs Args { get; }
        public DataDrivenConfigurationController ConfigurationController { get; set; }

        public CPLLCSDKDefinition(DriverControllerCreationArgs args, Dictionary<string, CPLLCSDKAttribute> attributes)
        {
            Args = args;
            this.attributes = attributes;
        }

        public void addNumber(string key, string label, string description, long value, long minimum, long maximum, bool required, bool advanced)
        {
            onConsole?.Invoke("add number " + key);
            Args.Definition.Items.RemoveAll(item => item.Id == key);
            Args.Definition.Items.Add(new ConfigurationItem { Id = key, Label = label, Description = description, Type = "number", DefaultValue = value, Minimum = minimum, Maximum = maximum, Required = required, Advanced = advanced });
        }

        /// <summary>
        /// A null key or label gives the usual ones.
        /// </summary>
        public void addPollingSeconds(long value, long minimum, long maximum, string key, string label)
        {
            addNumber(key ?? PollingKey, label ?? "Polling (seconds)", "Seconds between status reads", value, minimum, maximum, true, true);
        }

        public string getString(string key)
        {
            CPLLCSDKAttribute attribute;
            lock (attributes)
            {
                if (attributes.TryGetValue(key, out attribute) && attribute.Value.HasValue) return attribute.Value.Value.ToString();
            }
            return Args.Definition.Items.Find(item => item.Id == key)?.DefaultValue?.ToString();
        }

        /// <summary>
        /// 0 when the value is missing or not a whole number.
        /// </summary>
        public long getLong(string key)
        {
            long value;
            return long.TryParse(getString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        public int getPollingSeconds(string key)
        {
            return (int)getLong(key ?? PollingKey);
        }
    }
}
