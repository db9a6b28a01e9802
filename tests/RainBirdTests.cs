/*
 * The controller jobs of SOLNOTECRainBird against the controller stand-in on loopback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RainBirdController;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace Tests
{
    public class RainBirdTests : IDisposable
    {
        const string Password = "secret";
        readonly RainBirdControllerStandIn controller = new RainBirdControllerStandIn(0, Password, 6);
        readonly SOLNOTECRainBird rainBird = new SOLNOTECRainBird();

        public RainBirdTests()
        {
            controller.Start();
        }

        public void Dispose()
        {
            rainBird.Dispose();
            controller.Dispose();
        }

        bool link()
        {
            return rainBird.Link("127.0.0.1", Password, controller.Port);
        }

        [Fact]
        public void LinkReadsTheControllerAddsEachZoneAndStartsPolling()
        {
            List<string> added = new List<string>();
            // onAdd fires once for each zone during Link, so the names arrive in zone order.
            rainBird.onAdd = device => added.Add(device.Name);
            // This is set before Link so polling starts at one-second intervals.
            rainBird.pollingSeconds = 1;

            Assert.True(link());

            Assert.Equal("ESP-TM2-Indoor", rainBird.Model);
            Assert.Equal(controller.Serial, rainBird.SerialNumber);
            Assert.Equal("1.2.16", rainBird.FirmwareVersion);
            Assert.Equal(Enumerable.Range(1, 6).Select(n => "Zone " + n), added);
            Assert.True(rainBird.isLinked && rainBird.isOnline);
            // The reads already counted are set aside, so a further 07 request shows polling is
            // running after Link.
            int reads = controller.Received.Count(c => c == "07");
            Host.WaitFor(() => controller.Received.Count(c => c == "07") > reads);
        }

        [Fact]
        public void LinkToABlankAddressRaisesInvalidIP()
        {
            int invalid = 0;
            rainBird.onInvalidIP = () => invalid++;

            Assert.False(rainBird.Link("  ", Password, controller.Port));
            Assert.Equal(1, invalid);
            Assert.Empty(controller.Received);
        }

        [Fact]
        public void LinkWithAWrongPasswordFailsAsAnInvalidLogin()
        {
            int invalid = 0;
            rainBird.onInvalidLogin = () => invalid++;

            Assert.False(rainBird.Link("127.0.0.1", "wrong", controller.Port));
            // The test only asks for at least one onInvalidLogin, not a fixed count.
            Assert.True(invalid > 0);
            Assert.False(rainBird.isLinked);
        }

        [Fact]
        public void CheckLoginTellsRightWrongAndUnreachable()
        {
            Assert.True(rainBird.checkLogin("127.0.0.1", Password, controller.Port));
            Assert.False(rainBird.checkLogin("127.0.0.1", "wrong", controller.Port));
            controller.Stop();
            Assert.Null(rainBird.checkLogin("127.0.0.1", Password, controller.Port));
        }

        [Fact]
        public void StartZoneRunsOnlyThatZoneAndStopZoneStopsAll()
        {
            Assert.True(link());
            List<int> updated = new List<int>();
            // This is hooked after link, so the zone updates made while linking are not counted.
            rainBird.onUpdate = device => updated.Add(device.Number);

            // Zone 3 runs for 20 minutes, and the request ends in 03 and 14, 0x14 being 20.
            rainBird.startZone(3, 20);

            Assert.Contains("020314", controller.Received);
            Assert.Equal(3, controller.RunningZone);
            Assert.True(rainBird.Zones[3].isOn);
            Assert.All(rainBird.Zones.Values.Where(z => z.Number != 3), z => Assert.False(z.isOn));
            Assert.Contains(3, updated);

            rainBird.stopZone(3);

            Assert.Equal("0C", controller.Received.Last());
            Assert.Equal(0, controller.RunningZone);
            Assert.All(rainBird.Zones.Values, z => Assert.False(z.isOn));
        }

        [Fact]
        public void StartZoneClampsMinutesAndIgnoresUnknownZones()
        {
            Assert.True(link());

            // 300 minutes goes out as 255, the FF at the end. Zone 9 is beyond the six zones, so
            // it sends nothing and the zone 2 request stays last.
            rainBird.startZone(2, 300);
            rainBird.startZone(9, 5);

            Assert.Equal("0202FF", controller.Received.Last());
        }

        [Fact]
        public void SetRainDelayIsClampedToFourteenDays()
        {
            Assert.True(link());
            int status = 0;
            rainBird.onStatus = () => status++;

            // 20 days is clamped to 14, the 0E at the end. The driver's own RainDelayDays follows,
            // and onStatus fires once.
            rainBird.setRainDelay(20);

            Assert.Equal("18000E", controller.Received.Last());
            Assert.Equal(14, controller.RainDelayDays);
            Assert.Equal(14, rainBird.RainDelayDays);
            Assert.Equal(1, status);
        }

        [Fact]
        public void RunProgramSendsTheProgramAndRefusesOneOutOfRange()
        {
            Assert.True(link());
            int errors = 0;
            rainBird.onError = reason => errors++;

            rainBird.runProgram(2);
            // The count is taken after program 2, so an unchanged total shows that 256 and -1 are
            // refused without a request and without onError.
            int sent = controller.Received.Count;
            rainBird.runProgram(256);
            rainBird.runProgram(-1);

            Assert.Equal("030002010000", controller.Received.Last());
            Assert.Equal(2, controller.LastProgram);
            Assert.Equal(sent, controller.Received.Count);
            Assert.Equal(0, errors);
        }

        [Fact]
        public void ACommandTheControllerRefusesRaisesOnError()
        {
            Assert.True(link());
            List<string> errors = new List<string>();
            rainBird.onError = errors.Add;
            controller.Zones = 2;

            rainBird.startZone(5, 10);

            Assert.Equal("02050A", controller.Received.Last());
            // The error reads "missing ack - " followed by the request, and the zone stays off.
            Assert.Equal(new[] { "missing ack - 02050A" }, errors);
            Assert.False(rainBird.Zones[5].isOn);
        }

        [Fact]
        public void ReadStatusFollowsTheControllerAndItsAbsence()
        {
            Assert.True(link());
            List<string> updates = new List<string>();
            int status = 0;
            // Each update is logged as number:isOn:isAvailable.
            rainBird.onUpdate = device => updates.Add(device.Number + ":" + ((RainBirdZone)device).isOn + ":" + device.isAvailable);
            rainBird.onStatus = () => status++;

            controller.startZone(4, 5);
            Assert.True(rainBird.readStatus());
            // Only zone 4 changed, so only one update is raised.
            Assert.Equal(new[] { "4:True:True" }, updates);
            controller.stopAll();
            Assert.True(rainBird.readStatus());
            Assert.Equal("4:False:True", updates.Last());

            updates.Clear();
            controller.Stop();
            Assert.False(rainBird.readStatus());
            Assert.False(rainBird.readStatus());
            Assert.Equal(1, status);
            Assert.Equal(6, updates.Count);
            Assert.All(rainBird.Zones.Values, z => Assert.False(z.isAvailable));
            Assert.False(rainBird.isOnline);

            controller.Start();
            Assert.True(rainBird.readStatus());
            Assert.Equal(2, status);
            Assert.All(rainBird.Zones.Values, z => Assert.True(z.isAvailable));
        }

        [Theory]
        [InlineData(Password)]
        [InlineData("")]
        public void CryptoRoundTrips(string password)
        {
            string json = "{\"id\":7,\"method\":\"tunnelSip\",\"params\":{\"data\":\"020314\",\"length\":3}}";

            byte[] message = RainBirdCrypto.encrypt(json, password);

            Assert.Equal(json, RainBirdCrypto.decrypt(message, password));
            // A different password must not give back the text. The empty case uses "other" so
            // that the two passwords differ.
            Assert.NotEqual(json, RainBirdCrypto.decrypt(message, password == "" ? "other" : "other" + password));
        }
    }
}
