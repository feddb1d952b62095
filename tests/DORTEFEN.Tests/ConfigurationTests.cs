/*
 * Tests the plug-in's settings, its configuration fetch and its apply step against the device
 * server process shared through the DeviceServer collection fixture. Each test builds a fresh
 * system from the fixture, runs a fetch and reads the last status it reported. Fetch stops
 * collecting at the first status that carries a configuration or an error, so that last status is
 * the outcome. Site edits sit in using blocks, so the shared site file is put back before the next
 * test.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using DORTEFEN.Common;
using DORTEFEN.Plugin;
using DORTEFEN.Units;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.Plugin;
using Xunit;

namespace DORTEFEN.Tests
{
    /// <summary>
    /// Joining the DeviceServer collection shares one fixture instance with the other test classes.
    /// xUnit runs classes of one collection one after another, so site edits and pauses never
    /// overlap.
    /// </summary>
    [Collection("DeviceServer")]
    public class ConfigurationTests
    {
        private readonly DeviceServerFixture _server;

        public ConfigurationTests(DeviceServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void Settings_GiveTheConsoleCommandAndReadyTheServerClient()
        {
            var system = _server.CreateSystem();

            var command = system.ExternalCommands.Single();
            Assert.Equal("Open Console", command.DisplayName);
            // The console link points at the fixture's shifted server port, not the port written
            // in the site file.
            Assert.Equal($"https://127.0.0.1:{_server.ServerPort}/", command.UriToCall);
            Assert.Equal(ACExternalCommandTypes.OpenUrlInExternalBrowser, command.ExternalCommandType);
            // GetDevices returns the device list and gives the server version through the out
            // parameter. Five devices come back here, while the fetch in the next test yields door
            // units for only four of them.
            Assert.Equal(5, system.ASCClient.GetDevices(out var version).Count());
            Assert.Equal(new Version(1, 16, 2), version);
        }

        [Fact]
        public void Fetch_GivesDoorsAccessPointsTypesAndTheServer()
        {
            var statuses = DeviceServerFixture.Fetch(_server.CreateSystem());

            // The first status is a half-way progress report, made before any configuration
            // arrives.
            Assert.Equal(0.5, statuses[0].Progress);
            // Only the last status carries the configuration, because Fetch stops collecting once
            // one does.
            var elements = statuses.Last().Configuration.ACElements.ToArray();
            var units = elements.OfType<ACUnit>().ToDictionary(u => u.Id);
            // Each id carries a device serial with a _D prefix for a door or an _ACP prefix for
            // its access point, and each door is listed just before its access point.
            Assert.Equal(new[] { "_D54-0001", "_ACP54-0001", "_D54-0002", "_ACP54-0002", "_D54-0003", "_ACP54-0003", "_D54-0005", "_ACP54-0005" }, units.Keys);
            var door = units["_D54-0001"];
            Assert.Equal("Main entrance", door.Name);
            Assert.Equal("DoorUnit", door.InstanceTypeId);
            // The port is the site's device port moved up by 1000 by the fixture. For example, the
            // first door's site port 44301 becomes 45301, the same port that Raise reaches for
            // 44301.
            Assert.Equal(new[] { "serialNumber=54-0001", "ipAddress=127.0.0.1", "port=45301", "productName=BRILEVIO IP Verso", "login=api", "password=dmVyc28tcGFzcw==", "softwareVersion=2.35.0.41.2" },
                door.Properties.Select(p => $"{p.Key}={p.Value}"));
            Assert.Empty(door.ExcludedCommandTypeIds);
            // Excluded command ids vary per door: the second door drops only hold, while the third
            // also drops lockdown and normal.
            Assert.Equal(new[] { "CmdDoorHold" }, units["_D54-0002"].ExcludedCommandTypeIds);
            Assert.Equal(new[] { "CmdDoorHold", "CmdDoorLockdown", "CmdDoorNormal" }, units["_D54-0003"].ExcludedCommandTypeIds);
            Assert.Equal("AccessPointUnit", units["_ACP54-0001"].InstanceTypeId);
            // An access point names its door as its parent, which links the two units.
            Assert.Equal("_D54-0001", units["_ACP54-0001"].ParentInstanceId);
            Assert.Equal("Main entrance access point", units["_ACP54-0001"].Name);

            // These counts pin the whole catalogue of state and event types, so adding or removing
            // a type must change these numbers.
            Assert.Equal(14, elements.OfType<ACStateType>().Count());
            Assert.Equal(13, elements.OfType<ACEventType>().Count());
            Assert.Equal(new[] { "CmdDoorTrigger", "CmdDoorLockdown", "CmdDoorHold", "CmdDoorNormal" }, elements.OfType<ACCommandType>().Select(c => c.Id));
            Assert.Equal(new[] { "DoorUnit", "AccessPointUnit" }, elements.OfType<ACUnitType>().Select(t => t.Id));
            // The door unit type lists all four command types, and the exclusions on each unit
            // narrow them per door.
            Assert.Equal(4, elements.OfType<ACUnitType>().First().CommandTypeIds.Length);
            // The server type offers only the failed and connected states, the two that the apply
            // test expects in that order.
            Assert.Equal(new[] { "ServerConnected", "ServerConnectionFailed" }, elements.OfType<ACServerType>().Single().StateTypeIds);
            var server = statuses.Last().Configuration.ACServer;
            Assert.Equal("ASCServerID", server.Id);
            Assert.Equal("Access Commander Server on 127.0.0.1", server.Name);
            // The self-signed certificates are taken on the plug-in's own requests alone.
            Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
        }

        [Fact]
        public void Fetch_ReportsAWrongLoginAndAnOldServer()
        {
            // A wrong password ends the fetch with a generic error and no configuration, and no
            // exception reaches the test.
            var wrongLogin = DeviceServerFixture.Fetch(_server.CreateSystem(password: "wrong")).Last();
            Assert.Null(wrongLogin.Configuration);
            Assert.Equal("Error fetching configuration", wrongLogin.ErrorMessage);

            // The version edit lasts only for this block; disposing the result writes the original
            // site back.
            using (_server.EditSite(site => site["server"]["version"] = "1.13.9"))
            {
                var oldServer = DeviceServerFixture.Fetch(_server.CreateSystem()).Last();
                // The whole message is compared, including both version numbers it quotes.
                Assert.Equal("Version 1.14.0.0 of plugin requires Valbeto Server Controller with version 1.13.9 or bigger.", oldServer.ErrorMessage);
            }
        }

        [Fact]
        public void Fetch_CanceledAtOnceEndsCanceledWithoutConfiguration()
        {
            // Cancelling straight after the start makes the fetch end with a cancel message.
            var statuses = DeviceServerFixture.Fetch(_server.CreateSystem(), cancel: true);

            Assert.Equal("Canceled fetching configuration", statuses.Last().ErrorMessage);
            // Once the fetch is cancelled, no status at all may carry a configuration, including
            // any intermediate one.
            Assert.All(statuses, status => Assert.Null(status.Configuration));
        }

        [Fact]
        public void Apply_MakesTheUnitsAndReconnectsALiveConnection()
        {
            var states = new ConcurrentQueue<ACState>();
            // Connect has already fetched, applied and connected, so the fetch and apply below act
            // on a live connection.
            var system = _server.Connect(states);
            try
            {
                var configuration = DeviceServerFixture.Fetch(system).Last().Configuration;
                // Drains every state fired so far, so that only the states caused by the second
                // apply are counted.
                while (states.TryDequeue(out _))
                {
                }

                // Applying on a live connection is expected to drop the server link and then
                // restore it.
                system.ConfigurationManager.ApplyConfiguration(configuration);

                var active = ((ISystem)system).ConfigurationManager.ActiveConfiguration;
                Assert.IsType<ASCServer>(active["ASCServerID"]);
                Assert.Equal(new[] { "_D54-0001", "_D54-0002", "_D54-0003", "_D54-0005" }, active.Values.OfType<HIPClient>().Select(u => u.Id));
                Assert.Equal(4, active.Values.OfType<HIPClientAU>().Count());
                // Nine elements: the server, four doors and four access point units (1 + 4 + 4).
                Assert.Equal(9, active.Count);
                // Waits for exactly two server states; the assertion below then checks that the
                // failed state came before the connected one.
                DeviceServerFixture.Wait(() => states.Count(s => s.OperationableInstanceId == "ASCServerID") == 2);
                Assert.Equal(new[] { "ServerConnectionFailed", "ServerConnected" },
                    states.Where(s => s.OperationableInstanceId == "ASCServerID").Select(s => s.StateTypeIds.Single()));
            }
            finally
            {
                // Disconnecting in finally keeps a failed assertion from leaving the connection
                // running against the shared server for later tests.
                system.ConnectionManager.Disconnect();
            }
        }

        [Fact]
        public void Features_LegacySwitchApiAndProductsWithoutAccessPoints()
        {
            // Version 2.32 is not legacy while 2.31 is, so the cut-off lies between those two
            // minor versions.
            var newer = new Features("BRILEVIO IP Verso", "2.32.0.1.1");
            Assert.False(newer.LegacySwitchApi);
            Assert.True(newer.DoorHold && newer.DoorLockdown);
            // At 2.31 lockdown is still supported but hold is not.
            var legacy = new Features("BRILEVIO IP Verso", "2.31.0.40.5");
            Assert.True(legacy.LegacySwitchApi);
            Assert.False(legacy.DoorHold);
            Assert.True(legacy.DoorLockdown);
            // A version that cannot be parsed counts as legacy.
            Assert.True(new Features("BRILEVIO IP Verso", "unknown").LegacySwitchApi);
            // A different product gets neither hold nor lockdown, even with a newer version.
            var withoutAp = new Features("BRILEVIO SIP Audio Converter", "2.40.0.1.1");
            Assert.False(withoutAp.DoorHold || withoutAp.DoorLockdown);
        }

        [Fact]
        public void HipVersion_ReadsMajorAndMinor()
        {
            // Only the major and minor parts are kept, so the five-part 2.31.0.40.5 becomes
            // Version(2, 31).
            Assert.True(HipVersion.TryParse("2.31.0.40.5", out var version));
            Assert.Equal(new Version(2, 31), version);
            Assert.True(HipVersion.TryParse("2.9", out version));
            // The minor part is compared as a number, so 2.9 sorts below 2.10, which a string
            // comparison would not do.
            Assert.True(version < new Version(2, 10));
            // A single number fails and sets the out value to null.
            Assert.False(HipVersion.TryParse("2", out version));
            Assert.Null(version);
            Assert.False(HipVersion.TryParse(null, out version));
            Assert.False(HipVersion.TryParse("v2.x", out version));
        }
    }
}
