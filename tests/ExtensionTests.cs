/*
 * The driver in its host: Extension configured, linked and worked as the host does it, against the
 * controller stand-in on loopback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.License.Server;
using Xunit;
using Action = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace Tests
{
    /// <summary>
    /// Classes in the "host" collection run one at a time, never alongside each other;
    /// InterlockTests shares this name, so its Extension never runs at the same time as these.
    /// </summary>
    [Collection("host")]
    public class ExtensionTests
    {
        [Fact]
        public void ALinkShowsEachZoneIdleAndStandbyFollowsTheRainDelay()
        {
            using (Host host = new Host())
            {
                // The delay is set before linking, so the first status read already sees two days;
                // standby reads True from that nonzero delay.
                host.Controller.RainDelayDays = 2;

                // Link returns null when no configuration item has an error.
                Assert.Null(host.Link());

                Host.WaitFor(() => host.State("switch3.name") == "Zone 4");
                Assert.Equal(new[] { "Zone 1", "Zone 2", "Zone 3", "Zone 4" }, Enumerable.Range(0, 4).Select(n => host.State("switch" + n + ".name")));
                Assert.All(Enumerable.Range(0, 4), n => Assert.Equal("idle", host.State("switch" + n + ".state")));
                Assert.Null(host.State("switch4.name"));
                Assert.Equal("True", host.State("standby"));
            }
        }

        [Fact]
        public void ABadHostOrAWrongPasswordIsAnError()
        {
            using (Host host = new Host())
            {
                // Only the address is bad here, and the Host item carries the error.
                ConfigurationItemErrors errors = host.Link("bad host!");
                Assert.Equal("Invalid IP address", errors["Host"]);

                // The address is right but the password is wrong. Single shows that Password is
                // the only item reported this time.
                errors = host.Link(password: "wrong");
                Assert.Equal("Invalid username/password", errors["Password"]);
                Assert.Single(errors);
            }
        }

        [Fact]
        public void IrrigateRunsTheZoneForItsRunTimeAndOffStopsIt()
        {
            using (Host host = new Host())
            {
                Assert.Null(host.Link());
                Host.WaitFor(() => host.State("switch2.state") == "idle");

                // switch2 is the third zone and drives controller zone 3. The run time of 15 set
                // here is what irrigate sends; it shows as 0F, which is 15, at the end of the
                // request.
                Assert.True(host.Driver.InvokeCommand("switch2.runtime", 15L));
                Assert.True(host.Driver.InvokeCommand("switch2.irrigate", null));

                // No wait comes before these checks. The request, the new state and the started
                // event are all done by the time InvokeCommand returns.
                Assert.Contains("02030F", host.Controller.Received);
                Assert.Equal(3, host.Controller.RunningZone);
                Assert.Equal("watering", host.State("switch2.state"));
                Assert.Contains("switch2.started Zone 3", host.Events);

                Assert.True(host.Driver.InvokeCommand("switch2.off", null));

                Assert.Equal(0, host.Controller.RunningZone);
                Assert.Equal("idle", host.State("switch2.state"));
                Assert.Contains("switch2.stopped Zone 3", host.Events);
            }
        }

        [Fact]
        public void StandbySetsARainDelayOfTheRunValue()
        {
            using (Host host = new Host())
            {
                Assert.Null(host.Link());
                Host.WaitFor(() => host.State("switch0.state") == "idle");
                // The options step sets run to 3, and standby true then uses it as the rain delay
                // in days.
                Assert.Null(host.Apply(Action.Update, "options", new Dictionary<string, DriverEntityValue?> { ["run"] = 3L }));

                host.Driver.InvokeCommand("standby", true);

                Assert.Equal(3, host.Controller.RainDelayDays);
                Assert.Equal("True", host.State("standby"));

                // Turning standby off clears the delay to 0.
                host.Driver.InvokeCommand("standby", false);

                Assert.Equal(0, host.Controller.RainDelayDays);
                Assert.Equal("False", host.State("standby"));
            }
        }

        [Fact]
        public void AZoneTheControllerWorksByItselfShowsAfterTheNextRead()
        {
            using (Host host = new Host())
            {
                // With a one-second poll, a change made on the controller side shows within the
                // 5-second waits below.
                Assert.Null(host.Link(polling: 1));
                Host.WaitFor(() => host.State("switch2.state") == "idle");

                host.Controller.startZone(3, 5);
                Host.WaitFor(() => host.State("switch2.state") == "watering", 5);

                host.Controller.stopAll();
                Host.WaitFor(() => host.State("switch2.state") == "idle", 5);
            }
        }

        [Fact]
        public void DebuggingFromTheHostShowsTheControllersConsole()
        {
            // Output is captured through a synchronized writer because the driver prints from its
            // own threads while the test reads it. The original writer is put back in finally.
            TextWriter console = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(captured));
            try
            {
                using (Host host = new Host())
                {
                    Assert.Null(host.Link(polling: 1));
                    Host.WaitFor(() => host.State("switch0.state") == "idle");
                    // This covers at least one poll at one second, showing that nothing is logged
                    // while debugging is off.
                    Thread.Sleep(1500);
                    Assert.DoesNotContain("postCommand", captured.ToString());

                    host.Resources.InitLogger.DebugEnabled = true;
                    // With DebugEnabled on, the periodic 07 read appears in the console, the same
                    // request that RainBirdTests counts as polls.
                    Host.WaitFor(() => captured.ToString().Contains("postCommand - 07"));

                    host.Resources.InitLogger.DebugEnabled = false;
                    // The test waits for isTesting to clear and a further half second. It then
                    // checks only the output written in the next 2.5 seconds, two or more poll
                    // intervals.
                    Host.WaitFor(() => !host.Driver.isTesting);
                    Thread.Sleep(500);
                    int from = captured.ToString().Length;
                    Thread.Sleep(2500);
                    Assert.DoesNotContain("postCommand", captured.ToString().Substring(from));
                }
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void ALicenceKeyIsCheckedAndRefused()
        {
            using (Host host = new Host())
            {
                // Refused is static, so it is read first and only an increase is asserted.
                int refused = LicenseServer.Refused;

                // Applying the key returns no item error even though the server refuses it. The
                // refusal shows instead in isLicensed and in the license state.
                Assert.Null(host.Apply(Action.Update, "options", new Dictionary<string, DriverEntityValue?> { ["licenseKey"] = "ABCD-1234" }));

                Assert.True(LicenseServer.Refused > refused);
                Assert.False(host.Driver.isLicensed);
                Assert.Equal("expired", host.State("license"));
            }
        }

        [Fact]
        public void TheFillInsFileGivesAnItemItsDefault()
        {
            // The fill-ins file sits at the file-system root and is named after the driver
            // assembly plus ".json". Its Port entry gives the default that the Link below leaves
            // out.
            string file = "/" + typeof(SOLNOTEC.SDK.RainBird.Extension).Assembly.GetName().Name + ".json";
            RainBirdController.RainBirdControllerStandIn controller = new RainBirdController.RainBirdControllerStandIn(0, Host.Password, 2);
            File.WriteAllText(file, "[{\"key\":\"Port\",\"value\":\"" + controller.Port + "\"}]");
            try
            {
                using (Host host = new Host(false))
                using (controller)
                {
                    controller.Start();

                    Assert.Null(host.Apply(Action.Link, "basic", new Dictionary<string, DriverEntityValue?> { ["Host"] = "127.0.0.1", ["Password"] = Host.Password }));

                    Host.WaitFor(() => host.State("switch1.name") == "Zone 2");
                }
            }
            finally
            {
                // The file is removed in finally so it cannot give a port to later tests.
                File.Delete(file);
            }
        }

        [Fact]
        public void DisposeStopsEveryRequestToTheController()
        {
            Host host = new Host();
            Assert.Null(host.Link(polling: 1));
            Host.WaitFor(() => host.State("switch0.state") == "idle");
            // An irrigate request is made just before Dispose, on top of the one-second polling.
            host.Driver.InvokeCommand("switch0.irrigate", null);

            host.Driver.Dispose();
            int requests = host.Controller.Received.Count;
            // Four seconds spans several poll intervals. An unchanged count means no request
            // reached the controller after Dispose.
            Thread.Sleep(4000);

            Assert.Equal(requests, host.Controller.Received.Count);
            host.Controller.Dispose();
        }
    }

    /// <summary>
    /// This class is outside the "host" collection, so xUnit may run it in parallel with other
    /// classes.
    /// </summary>
    public class LinkRetryTests
    {
        [Fact]
        public void AControllerThatIsNotUpIsLinkedOnceItIs()
        {
            using (Host host = new Host(false))
            {
                Assert.Null(host.Link());
                Thread.Sleep(2000);
                Assert.Null(host.State("switch0.name"));

                host.Controller.Start();

                Host.WaitFor(() => host.State("switch0.name") == "Zone 1", 75);
            }
        }
    }
}
