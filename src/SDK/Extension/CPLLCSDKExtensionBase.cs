/*
 * The driver's side of the host entity: what the driver declares (device, settings, the
 * configuration definition nd) and what the host applied (Attributes, eDict of errors), the
 * console and error log, the licence state, and the hooks a driver overrides (onInitialize,
 * onUpdate, onIsLicensed, onLicenseExpired, licenseStateChanged).
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public abstract class CPLLCSDKExtensionBase : DriverEntity, ICPLLCOwner
    {
        public const string LicenseState = "license";

        readonly string name;
        bool initialized;

        public DriverEntity Entity { get; protected set; }
        public ICPLLCOwner Base { get; protected set; }
        public SOLNOTECBaseDevice Device { get; protected set; }
        public CPLLCSDKDeviceSettings Settings { get; protected set; }
        protected string _module = string.Empty;
        protected string _licenseKey = string.Empty;
        public CPLLCSDKDefinition nd { get; }
        /// <summary>
        /// The errors of the current apply, by configuration item.
        /// </summary>
        protected readonly Dictionary<string, string> eDict = new Dictionary<string, string>();
        protected readonly Dictionary<string, CPLLCSDKAttribute> Attributes = new Dictionary<string, CPLLCSDKAttribute>();
        public Action<string> onConsole = null;
        public bool isTesting { get; set; }
        public bool isLicensed { get; set; }

        /// <summary>
        /// A null name leaves the module as the name.
        /// </summary>
        protected CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string name)
            : base(resources)
        {
            this.name = name;
            nd = new CPLLCSDKDefinition(args, Attributes);
        }

        public string Name
        {
            get { return name ?? _module; }
        }

        public abstract void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);

        public void toConsole(string text)
        {
            CrestronConsole.PrintLine(Name + ": " + text);
        }

        public void onException(string text, Exception ex)
        {
            ErrorLog.Exception(Name + ": " + text, ex);
        }

        /// <summary>
        /// Drops the configuration prompts of a driver that has no UI.
        /// </summary>
        protected void removePropertiesUI()
        {
            onConsole?.Invoke("remove properties UI");
            Settings.promptScreen = Settings.promptPin = Settings.promptTileOnly = Settings.promptClick = Settings.promptFields = false;
            Settings.promptAuto = Settings.promptFeedback = Settings.promptPolling = Settings.promptIcons = false;
        }

        /// <summary>
        /// Ends an apply: the first one, or one with reset, initializes the UI; every one updates it.
        /// </summary>
        public void onEnd()
        {
            onEnd(false);
        }

        public virtual void onEnd(bool reset)
        {
            if (reset || !initialized)
            {
                initialized = true;
                onInitialize();
            }
            onUpdate();
        }

        public virtual void onInitialize()
        {
        }

        public virtual void onUpdate()
        {
        }

        public virtual void onIsLicensed()
        {
            SetState(LicenseState, "licensed");
        }

        public virtual void onLicenseExpired()
        {
            SetState(LicenseState, "expired");
        }

        public virtual void licenseStateChanged(bool licensed)
        {
            onConsole?.Invoke("license state " + licensed);
        }

        /// <summary>
        /// Keeps each applied value, marking it Changed when it differs from the one before, and
        /// starts the apply with no errors.
        /// </summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            eDict.Clear();
            lock (Attributes)
            {
                foreach (CPLLCSDKAttribute attribute in Attributes.Values) attribute.Changed = false;
                foreach (KeyValuePair<string, DriverEntityValue?> value in values ?? new Dictionary<string, DriverEntityValue?>())
                {
                    CPLLCSDKAttribute had;
                    bool changed = !Attributes.TryGetValue(value.Key, out had) || had.Value?.ToString() != value.Value?.ToString();
                    Attributes[value.Key] = new CPLLCSDKAttribute { Value = value.Value, Changed = changed };
                }
            }
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// Null when the apply found no errors.
        /// </summary>
        public ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            if (eDict.Count == 0) return null;
            ConfigurationItemErrors errors = new ConfigurationItemErrors();
            foreach (KeyValuePair<string, string> error in eDict) errors[error.Key] = error.Value;
            return errors;
        }
    }
}
