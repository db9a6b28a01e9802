/*
 * Stand-in for the Crestron driver host (Crestron.DeviceDrivers.*), which loads a driver, hands it
 * its definition and resources, applies configurations to it and shows its commands, states and
 * events. This plain version keeps what the driver declares and sets, calls the driver's apply
 * function when the host applies a configuration, and lets the host (the example, the tests)
 * invoke the commands the driver registered and read its states, events and errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>
    /// A value passed between the host and a driver: text, a whole number or a flag.
    /// </summary>
    public readonly struct DriverEntityValue
    {
        public object Value { get; }

        public DriverEntityValue(object value)
        {
            Value = value;
        }

        public static implicit operator DriverEntityValue(string value) => new DriverEntityValue(value);
        public static implicit operator DriverEntityValue(long value) => new DriverEntityValue(value);
        public static implicit operator DriverEntityValue(bool value) => new DriverEntityValue(value);

        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// The base of a driver's entity. The driver registers commands and events and sets states;
    /// the host invokes the commands and reads the states and the events raised.
    /// </summary>
    public abstract class DriverEntity : IDisposable
    {
        readonly object sync = new object();
        readonly Dictionary<string, Action<DriverEntityValue?>> commands = new Dictionary<string, Action<DriverEntityValue?>>();
        readonly Dictionary<string, DriverEntityValue> states = new Dictionary<string, DriverEntityValue>();
        readonly HashSet<string> events = new HashSet<string>();

        protected DriverEntity(DriverImplementationResources resources)
        {
            Resources = resources;
        }

        public DriverImplementationResources Resources { get; }
        public DataDrivenConfigurationController ConfigurationController { get; protected set; }

        /// <summary>
        /// Raised for every declared event and every state change, and when the definition changes.
        /// </summary>
        public event Action<string, DriverEntityValue> EventRaised;
        public event Action<string, DriverEntityValue?> StateChanged;
        public event Action DefinitionChanged;

        protected void RaiseDefinitionChangedEvent()
        {
            DefinitionChanged?.Invoke();
        }

        public void AddCommand(string name, Action<DriverEntityValue?> handler)
        {
            lock (sync) commands[name] = handler;
        }

        public void AddEvent(string name)
        {
            lock (sync) events.Add(name);
        }

        /// <summary>
        /// Null removes the state.
        /// </summary>
        public void SetState(string name, DriverEntityValue? value)
        {
            lock (sync)
            {
                DriverEntityValue old;
                bool had = states.TryGetValue(name, out old);
                if (value.HasValue) states[name] = value.Value;
                else states.Remove(name);
                if (had == value.HasValue && (!had || Equals(old.Value, value.Value.Value))) return;
            }
            StateChanged?.Invoke(name, value);
        }

        /// <summary>
        /// An event that was never declared with AddEvent does not reach the host.
        /// </summary>
        public void RaiseEvent(string name, DriverEntityValue value)
        {
            lock (sync)
            {
                if (!events.Contains(name)) return;
            }
            EventRaised?.Invoke(name, value);
        }

        /// <summary>
        /// The host's side: false when the driver registered no such command.
        /// </summary>
        public bool InvokeCommand(string name, DriverEntityValue? value)
        {
            Action<DriverEntityValue?> handler;
            lock (sync)
            {
                if (!commands.TryGetValue(name, out handler)) return false;
            }
            handler(value);
            return true;
        }

        public DriverEntityValue? GetState(string name)
        {
            lock (sync)
            {
                DriverEntityValue value;
                return states.TryGetValue(name, out value) ? value : (DriverEntityValue?)null;
            }
        }

        public SortedDictionary<string, DriverEntityValue> States
        {
            get { lock (sync) return new SortedDictionary<string, DriverEntityValue>(states); }
        }

        public virtual void Dispose()
        {
            lock (sync)
            {
                commands.Clear();
                events.Clear();
            }
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>
    /// Errors of one apply, by configuration item.
    /// </summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }

    /// <summary>
    /// One item the host asks the installer for; Type is "text", "number" or "password".
    /// </summary>
    public class ConfigurationItem
    {
        public string Id;
        public string Label;
        public string Description;
        public string Type;
        public DriverEntityValue? DefaultValue;
        public long? Minimum;
        public long? Maximum;
        public bool Required;
        public bool Advanced;
    }

    public class DriverDefinition
    {
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs
    {
        public DriverDefinition Definition { get; set; } = new DriverDefinition();
    }

    /// <summary>
    /// The host's logger; the host turns DebugEnabled on and off while the driver runs.
    /// </summary>
    public class DriverInitLogger
    {
        public volatile bool DebugEnabled;
    }

    public class DriverImplementationResources
    {
        public DriverInitLogger InitLogger { get; set; } = new DriverInitLogger();
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            Validate,
            Link,
            Update,
        }

        protected DataDrivenConfigurationController(DriverControllerCreationArgs args)
        {
            Args = args;
        }

        public DriverControllerCreationArgs Args { get; }

        /// <summary>
        /// What the host calls when the installer validates, links or updates; null means no errors.
        /// </summary>
        public abstract ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    /// <summary>
    /// Hands each apply to a function of the driver's: validate for Validate and link for Link
    /// where given, otherwise apply.
    /// </summary>
    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        readonly ApplyConfigurationItemValuesFunc apply;
        readonly ApplyConfigurationItemValuesFunc validate;
        readonly ApplyConfigurationItemValuesFunc link;

        public DelegateDataDrivenConfigurationController(DriverControllerCreationArgs args, ApplyConfigurationItemValuesFunc apply, ApplyConfigurationItemValuesFunc validate, ApplyConfigurationItemValuesFunc link)
            : base(args)
        {
            this.apply = apply;
            this.validate = validate;
            this.link = link;
        }

        public override ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            ApplyConfigurationItemValuesFunc func = action == ApplyConfigurationAction.Validate ? validate : action == ApplyConfigurationAction.Link ? link : null;
            return (func ?? apply)(action, stepId, values);
        }
    }
}
