/*
 * Provides the shared host for a driver extension: the constructor wires up the debug switch,
 * logging and licensing, configuration applies pass through ApplyConfigurationItems, and a
 * subclass connects to its device through linkInBackground, linkAgain and linkDone. Background
 * links run one at a time on a queue that is created on first use. Failed links are retried
 * through a SOLNOTECPolling instance. A generation counter guarded by _lock ties this together:
 * every reset or key change increments it, and a retry callback that captured an older generation
 * returns without running. Dispose marks the instance finalized, after which no entry point links
 * again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Host
{
    public class CPLLCSDKExtension : CPLLCSDKExtensionBase
    {
        private LicenseKey _license;
        internal LicenseKey getLicense() { return _license; }
        internal void setLicense(LicenseKey value) { _license = value; }
        private SOLNOTECDebugSwitch _debug;
        internal SOLNOTECDebugSwitch getDebug() { return _debug; }
        internal void setDebug(SOLNOTECDebugSwitch value) { _debug = value; }
        internal SOLNOTECLogger getLogger() { return _debug.Logger; }
        private bool _isLicenseManager = false;
        public bool isLicenseManager { get { return _isLicenseManager; } }
        private void setLicenseManager(bool value) { _isLicenseManager = value; }
        private bool _useNativePools = false;
        public bool useNativePools { get { return _useNativePools; } }
        private void setNativePools(bool value) { _useNativePools = value; }
        private SOLNOTECPolling _backoff;
        /// <summary>
        /// _generation is incremented by every reset or key change. _linkingThread and
        /// _linkingGeneration record which thread is running a link and the generation it started
        /// under, so calls made from a link that has since been superseded can be rejected.
        /// </summary>
        private int _generation;
        private Thread _linkingThread;
        private int _linkingGeneration;
        /// <summary>
        /// Set once by resetLinking(true) from Dispose, and checked under _lock by every linking
        /// entry point.
        /// </summary>
        private volatile bool _finalized;
        private bool _isInitialLink;
        private PCQueue<Tuple<string, Action>> _queue;
        private readonly object _lock = new object();
        /// <summary>
        /// Stays true until the first apply that is neither a Validate nor the details step;
        /// _isInitialLink records whether that apply was a Link.
        /// </summary>
        private bool _isFirstApply = true;
        protected CPLLCSDKExtension(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, string module) : base(args, resources, null)
        {
            // The ambient polling scope points at this instance before anything else is set up,
            // and Dispose later passes the instance to SOLNOTECPolling.release.
            SOLNOTECPolling.ambient = this;
            try
            {
                Entity = this;
                Base = this;
                Device = device;
                Settings = settings;
                _module = module;
                setNativePools(nativePools(args));
                setDebug(new SOLNOTECDebugSwitch(System.Reflection.Assembly.GetExecutingAssembly(), module, CPLLCIO.isTesting()));
                // From here on onConsole writes through the debug switch's log, so it depends on
                // the switch created on the line before.
                onConsole = this.writeLog;
                isTesting = getDebug().isOn;
                Settings.isTesting = isTesting;
                if (!Settings.hasUi)
                {
                    removePropertiesUI();
                }
                onConsole?.Invoke("isTesting - "+isTesting);
                // License setup runs before debugging setup, and any exception from this block
                // goes to onException instead of escaping the constructor.
                establishLicense();
                establishDebugging();
            }
            catch (Exception e)
            {
                onException("host constructor", e);
            }
        }
        public override void Dispose()
        {
            onConsole?.Invoke("cell");
            getLicense()?.Dispose();
            getDebug()?.Dispose();
            // resetLinking(true) marks the instance finalized, so queued links and pending retries
            // that run after this point return without calling their link.
            resetLinking(true);
            SOLNOTECPolling.release(this);
            base.Dispose();
        }
        /// <summary>
        /// Requests a retry of link after a failure. It is ignored after Dispose and when it is
        /// called from a link whose generation has been superseded. The first call creates and
        /// starts the SOLNOTECPolling. Every call invokes Failed and replaces onTimedout with a
        /// callback bound to the current generation, so a later linkDone or key change turns that
        /// callback into a no-op.
        /// </summary>
        protected void linkAgain(Action link)
        {
            onConsole?.Invoke("link again");
            lock (_lock)
            {
                if (_finalized) return;
                if (_linkingThread == Thread.CurrentThread && _linkingGeneration != _generation)
                {
                    onConsole?.Invoke("cannot link due to being called by backoff");
                    return;
                }
                int expected = _generation;
                bool created = _backoff == null;
                if (created)
                {
                    _backoff = new SOLNOTECPolling();
                    _backoff.scope = this;
                    _backoff.onException = this.onException;
                    _backoff.backoffMaximum = 900;
                }
                _backoff.onTimedout = () => linkIfCurrent(link, expected);
                if (created) _backoff.Start(60);
                _backoff.Failed();
            }
        }
        /// <summary>
        /// Runs a retry only if no reset or key change has happened since linkAgain captured
        /// linkedGeneration. For example, a retry captured at generation 4 does nothing once
        /// linkDone has moved the counter to 5. While link runs, the thread is recorded so that
        /// nested linkAgain or linkInBackground calls can check whether they are stale.
        /// </summary>
        private void linkIfCurrent(Action link, int linkedGeneration)
        {
            onConsole?.Invoke("doing link " + linkedGeneration);
            lock (_lock)
            {
                if (_finalized || linkedGeneration != _generation) return;
                _linkingThread = Thread.CurrentThread;
                _linkingGeneration = _generation;
            }
            try { if (link != null) link(); } finally
            {
                lock (_lock)
                {
                    if (_linkingThread == Thread.CurrentThread)
                    {
                        _linkingThread = null;
                    }
                }
            }
        }
        protected void linkDone()
        {
            onConsole?.Invoke("link done");
            resetLinking(false);
        }
        /// <summary>
        /// Increments the generation, which invalidates pending retry callbacks, and detaches the
        /// backoff; with finalized it also detaches the queue. If the caller is the running link
        /// thread, its recorded generation moves forward too, so that link can still call linkAgain
        /// or linkInBackground after calling linkDone.
        /// </summary>
        private void resetLinking(bool finalized)
        {
            onConsole?.Invoke("reset linking " + finalized);
            SOLNOTECPolling haveBackoff;
            PCQueue<Tuple<string, Action>> haveQueue = null;
            lock (_lock)
            {
                if (finalized) _finalized = true;
                ++_generation;
                if (_linkingThread == Thread.CurrentThread)
                {
                    _linkingGeneration = _generation;
                }
                haveBackoff = _backoff;
                _backoff = null;
                if (finalized)
                {
                    haveQueue = _queue;
                    _queue = null;
                }
            }
            // Disposal and stopping happen after the lock is released, so they never run while
            // _lock is held.
            if (haveBackoff != null) haveBackoff.Dispose();
            if (haveQueue != null) haveQueue.Stop(false);
        }

        private volatile string _linkedKey;
        protected string linkedKey { get { return _linkedKey; } }
        /// <summary>
        /// Queues link to run in the background under key. A key different from linkedKey
        /// increments the generation and detaches the current backoff, cancelling retries for the
        /// old settings; an unchanged key keeps the current retry in place. Only the latest key
        /// runs, because runLink skips any dequeued item whose key no longer matches.
        /// </summary>
        protected void linkInBackground(string key, Action link)
        {
            onConsole?.Invoke("link in background " + key);
            SOLNOTECPolling polling = null;
            lock (_lock)
            {
                if (_finalized) return;
                if (_linkingThread == Thread.CurrentThread && _linkingGeneration != _generation)
                {
                    onConsole?.Invoke("link in background " + key + " due to being called by backoff");
                    return;
                }
                if (key != _linkedKey)
                {
                    ++_generation;
                    if (_linkingThread == Thread.CurrentThread)
                    {
                        _linkingGeneration = _generation;
                    }
                    polling = _backoff;
                    _backoff = null;
                }
                _linkedKey = key;
                if (_queue == null)
                {
                    // The queue is created with the ambient scope temporarily set to this
                    // instance, and the caller's ambient value is restored afterwards.
                    object haveAmbient = SOLNOTECPolling.ambient;
                    try
                    {
                        SOLNOTECPolling.ambient = this;
                        _queue = new PCQueue<Tuple<string, Action>>(_module + " queue", ThreadPriority.Normal, 100);
                        _queue.onDequeued = this.runQueued;
                        _queue.onException = this.onException;
                    }
                    finally
                    {
                        SOLNOTECPolling.ambient = haveAmbient;
                    }
                }
                // When TryEnqueue fails, the request is only logged and this link does not run.
                if (!_queue.TryEnqueue(Tuple.Create(key, link)))
                {
                    onConsole?.Invoke("link in background " + key + " async queue full");
                }
            }
            if (polling != null) polling.Dispose();
        }
        /// <summary>
        /// Called through runQueued for each dequeued item; items for an outdated key, or any item
        /// after Dispose, are skipped. As in linkIfCurrent, the finally clears _linkingThread only
        /// if it still names this thread.
        /// </summary>
        private void runLink(string key, Action link)
        {
            onConsole?.Invoke("executing " + key);
            lock (_lock)
            {
                if (_finalized || key != _linkedKey)
                {
                    onConsole?.Invoke("executing " + key + " or " + _linkedKey);
                    return;
                }
                _linkingThread = Thread.CurrentThread;
                _linkingGeneration = _generation;
            }
            try { if (link != null) link(); } finally
            {
                lock (_lock)
                {
                    if (_linkingThread == Thread.CurrentThread)
                    {
                        _linkingThread = null;
                    }
                }
            }
        }
        protected void establishDebugging()
        {
            onConsole?.Invoke("establish debugging");
            getDebug().onException = this.onException;
            // Console output from the switch goes to toConsole only while testing;
            // debugSwitchChanged keeps this in step afterwards.
            getDebug().onConsole = isTesting ? toConsole : (Action<string>)null;
            getDebug().onChanged = this.debugSwitchChanged;
            getDebug().alsoOn = this.loggerDebugEnabled;
            getDebug().Start();
        }
        /// <summary>
        /// The on argument is replaced by the switch's own isOn. That value is pushed to isTesting,
        /// Settings and the switch and nd consoles before subclasses hear of it through
        /// debuggingChanged.
        /// </summary>
        private void debugSwitchChanged(bool on)
        {
            on = getDebug().isOn;
            isTesting = on;
            Settings.isTesting = on;
            getDebug().onConsole = on ? toConsole : (Action<string>)null;
            onConsole?.Invoke("on switch " + on + " and nd = " + (nd != null));
            if (nd != null) nd.onConsole = on ? toConsole : (Action<string>)null;
            debuggingChanged(on);
        }
        public virtual void debuggingChanged(bool on) { }
        protected void establishLicense()
        {
            string assembly = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            // Running inside the assembly named cll-license-console makes this the license
            // manager, which is always licensed and never creates a LicenseKey.
            setLicenseManager(assembly == "cll-license-console");
            onConsole?.Invoke("establish license on " + assembly + " and isLicenseManager = " + isLicenseManager);
            if (isLicenseManager)
            {
                isLicensed = true;
                return;
            }
            // Otherwise the key and bundle come from Settings, the initial state is read once, and
            // later changes arrive through onLicenseChecked.
            setLicense(new LicenseKey(System.Reflection.Assembly.GetExecutingAssembly(), 7200));
            getLicense().setID(Settings.licenseKey);
            getLicense().setBundle(Settings.licenseBundle);
            isLicensed = getLicense().isLicensed;
            getLicense().onLicensed = this.onLicenseChecked;
        }
        public override void onEnd(bool reset)
        {
            onConsole?.Invoke("onEnd reset " + reset + " and license " + isLicensed);
            base.onEnd(reset);
            // An unlicensed instance triggers onLicenseExpired after every base onEnd.
            if (!isLicensed) onLicenseExpired();
        }
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke("action " + action + " stepId " + stepId);
            // _isInitialLink is computed before _isFirstApply is cleared, so it is true only when
            // the first counted apply is a Link. Validate actions and the details step neither
            // count nor clear the flag, and details returns with no errors.
            _isInitialLink = (_isFirstApply && action == DataDrivenConfigurationController.ApplyConfigurationAction.Link);
            if (action != DataDrivenConfigurationController.ApplyConfigurationAction.Validate && stepId != "details") _isFirstApply = false;
            if (stepId == "details") return null;
            base.ApplyConfigurationItems(action, stepId, values);
            // The license key is applied only when the base apply reported no errors. The new
            // value is read from nd only when the licenseKey attribute exists and is marked
            // Changed; otherwise applyKey receives the stored _licenseKey.
            if (eDict.Count == 0 && !isLicenseManager)
            {
                bool changed = Attributes.ContainsKey("licenseKey");
                bool existing = changed && Attributes["licenseKey"].Changed;
                if (existing) _licenseKey = nd.getString("licenseKey");
                getLicense().applyKey(changed, existing, _licenseKey);
            }
            onConsole?.Invoke("apply configuration done");
            return handleApplyConfigurationItemsReturn();
        }
        public override void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            onConsole?.Invoke("establish config");
            // fillIn runs on the definition items before the controller is built from nd.Args, and
            // nd is given the same controller.
            CPLLCIO.fillIn(nd.Args.Definition.Items);
            ConfigurationController = new DelegateDataDrivenConfigurationController(nd.Args, func, null, null);
            nd.ConfigurationController = ConfigurationController;
        }
        public static bool nativePools(DriverControllerCreationArgs args)
        {
            // Always false, so useNativePools is always false.
            return (false);
        }
        /// <summary>
        /// During the initial link, while a retry backoff exists, errors whose value is unavailable
        /// are removed from eDict so they are not part of what the base method returns. Keys are
        /// collected first and removed after the loop instead of while eDict is being enumerated.
        /// </summary>
        public ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            onConsole?.Invoke("handle apply return " + _isInitialLink);
            if (_isInitialLink)
            {
                bool active;
                lock (_lock)
                {
                    active = _backoff != null;
                }
                if (active)
                {
                    List<string> bad = new List<string>();
                    foreach (KeyValuePair<string, string> item in eDict)
                    {
                        if (item.Value == "unavailable")
                        {
                            bad.Add(item.Key);
                        }
                    }
                    foreach (string key in bad)
                    {
                        eDict.Remove(key);
                    }
                    if (bad.Count > 0) onConsole?.Invoke("view without unavailable");
                }
            }
            return (base.handleApplyConfigurationItemsReturn());
        }
        /// <summary>
        /// Each of these helpers logs a message and has CPLLCIO record the matching error in eDict
        /// against nd.
        /// </summary>
        protected void invalidIPAddress()
        {
            onConsole?.Invoke("invalid ip");
            CPLLCIO.invalidIPAddress(eDict, nd);
        }
        protected void invalidUsernamePassword()
        {
            onConsole?.Invoke("invalid username and/or password");
            CPLLCIO.invalidUsernamePassword(eDict, nd);
        }
        protected void invalidToken()
        {
            onConsole?.Invoke("invalid token");
            CPLLCIO.invalidToken(eDict, nd);
        }
        protected void invalidURL()
        {
            onConsole?.Invoke("invalid url");
            CPLLCIO.invalidURL(eDict, nd);
        }
        private void writeLog(string text)
        {
            getDebug().Log(text);
        }
        private void runQueued(Tuple<string, Action> work)
        {
            runLink(work.Item1, work.Item2);
        }
        /// <summary>
        /// False when Resources or its InitLogger is null.
        /// </summary>
        private bool loggerDebugEnabled()
        {
            return (Resources?.InitLogger?.DebugEnabled == true);
        }
        /// <summary>
        /// Nothing happens if the key's state matches the cached isLicensed. A change calls
        /// onIsLicensed or onLicenseExpired, then licenseStateChanged.
        /// </summary>
        private void onLicenseChecked()
        {
            onConsole?.Invoke("license callback " + getLicense().isLicensed + " / " + isLicensed);
            if (isLicensed == getLicense().isLicensed) return;
            isLicensed = getLicense().isLicensed;
            if (isLicensed)
            {
                onIsLicensed();
            }
            else
            {
                onLicenseExpired();
            }
            licenseStateChanged(isLicensed);
        }
    }
}
