/*
 * The host's part for the tests: a controller stand-in on loopback and the driver created and
 * configured as the host does it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using RainBirdController;
using SOLNOTEC.SDK.RainBird;
using Xunit;

namespace Tests
{
    sealed class Host : IDisposable
    {
        public const string Password = "secret";
        public readonly RainBirdControllerStandIn Controller = new RainBirdControllerStandIn(0, Password, 4);
        public readonly DriverImplementationResources Resources = new DriverImplementationResources();
        public readonly DriverControllerCreationArgs Args = new DriverControllerCreationArgs();
        public readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();
        public readonly Extension Driver;

        public Host(bool start = true)
        {
            if (start) Controller.Start();
            Driver = new Extension(Args, Resources);
            // Events are kept as "name value", for example "switch2.started Zone 3".
            Driver.EventRaised += (name, value) => Events.Enqueue(name + " " + value);
        }

        public ConfigurationItemErrors Apply(DataDrivenConfigurationController.ApplyConfigurationAction action, string step, Dictionary<string, DriverEntityValue?> values)
        {
            return Driver.ConfigurationController.ApplyConfigurationItemValues(action, step, values);
        }

        public ConfigurationItemErrors Link(string host = "127.0.0.1", string password = Password, long polling = 60)
        {
            // Link goes through the "basic" step with Link as its action, and Port and polling are
            // passed as long values. Polling defaults to 60 seconds, so tests that need quick
            // reads pass 1.
            return Apply(DataDrivenConfigurationController.ApplyConfigurationAction.Link, "basic", new Dictionary<string, DriverEntityValue?> { ["Host"] = host, ["Port"] = (long)Controller.Port, ["Password"] = password, ["pollingSeconds"] = polling });
        }

        public string State(string name)
        {
            // This gives null when the driver has no such state, otherwise the value's text, for
            // example "True" for standby.
            return Driver.GetState(name)?.ToString();
        }

        /// <summary>
        /// The condition is checked every 50 ms until it holds or the time runs out. It is then
        /// asserted once more, so a timeout fails with the wait in the message.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed.TotalSeconds < seconds) Thread.Sleep(50);
            Assert.True(condition(), "waited " + seconds + " seconds");
        }

        public void Dispose()
        {
            Driver.Dispose();
            Controller.Dispose();
        }
    }
}
