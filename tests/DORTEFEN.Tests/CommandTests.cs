/*
 * Checks the plug-in's door commands against a device server that the shared fixture runs. Each
 * test connects a system whose fired states and events land in two queues. It runs commands
 * through the CommandManager and checks the reply, the event each successful command fires and the
 * states reported afterwards. Where the change must reach the device, it also reads the intercom's
 * own status over its HTTP API. Each command's event is dequeued as soon as the command returns,
 * so a later Assert.Empty(events) proves that refused commands fire nothing. Every test
 * disconnects in finally.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using VideoOS.Platform.AccessControl.Plugin;
using Xunit;

namespace DORTEFEN.Tests
{
    /// <summary>
    /// xUnit never runs classes of one named collection in parallel, so these tests don't race
    /// other classes that use the same device server.
    /// </summary>
    [Collection("DeviceServer")]
    public class CommandTests
    {
        private readonly DeviceServerFixture _server;

        public CommandTests(DeviceServerFixture server)
        {
            _server = server;
        }

        /// <summary>Asks the intercom itself, through its own API, for the result of a GET.</summary>
        private static JToken Device(int sitePort, string password, string path)
        {
            var address = $"https://127.0.0.1:{sitePort + 1000}";
            var login = DeviceServerFixture.Request(address + "/ajax?sid=");
            login.Method = "POST";
            // The login body is a one-element JSON array holding the system.login command;
            // serializing it through JObject escapes a quote in a password such as uni"pass.
            var body = Encoding.UTF8.GetBytes(new JArray(new JObject { ["command"] = "system.login", ["user"] = "api", ["password"] = password }).ToString());
            login.GetRequestStream().Write(body, 0, body.Length);
            string sid;
            // The login reply is a JSON array; the session id is taken from its first element and
            // sent in the status request's query string.
            using (var reader = new StreamReader(login.GetResponse().GetResponseStream()))
                sid = (string)JArray.Parse(reader.ReadToEnd())[0]["sid"];
            // Only the result member of the reply comes back, e.g. for switch/status the object
            // whose switches array the tests index.
            using (var reader = new StreamReader(DeviceServerFixture.Request($"{address}/api/{path}?sid={sid}").GetResponse().GetResponseStream()))
                return JObject.Parse(reader.ReadToEnd())["result"];
        }

        /// <summary>
        /// Runs a command that must succeed, with the plug-in's ErrorMessage as the failure text.
        /// No waiting is done, so the event must already be queued when ExecuteCommand returns.
        /// Dequeuing it keeps the queue empty for the Assert.Empty checks later in a test. The
        /// event's Message is the command's event text and its SourceId the unit.
        /// </summary>
        private static void Execute(ACSystem system, string unit, string command, ConcurrentQueue<ACEvent> events, string eventName)
        {
            var result = system.CommandManager.ExecuteCommand(unit, command);
            Assert.True(result.Executed, result.ErrorMessage);
            Assert.True(events.TryDequeue(out var fired));
            Assert.Equal(eventName, fired.Message);
            Assert.Equal(unit, fired.SourceId);
        }

        private static void WaitForState(ConcurrentQueue<ACState> states, string unit, string expected)
        {
            // Only the latest state queued for the unit counts, so an older state holding the
            // expected id doesn't end the wait. Before any state for the unit arrives, ?. gives
            // null and null == true is false, so the wait goes on.
            DeviceServerFixture.Wait(() => states.LastOrDefault(s => s.OperationableInstanceId == unit)?.StateTypeIds.Contains(expected) == true);
        }

        [Fact]
        public void Commands_OnTheSwitchApi_MoveTheSwitchAndFireTheirEvents()
        {
            var states = new ConcurrentQueue<ACState>();
            var events = new ConcurrentQueue<ACEvent>();
            // The fixture fills these queues with the states and events the plug-in fires.
            var system = _server.Connect(states, events);
            try
            {
                // Unit _D54-0001 sits on the site at port 44301, whose intercom uses the switch
                // API: lockdown shows as switch 0 locked, then as a DoorLockdown state.
                Execute(system, "_D54-0001", "CmdDoorLockdown", events, "HIP>command_door_lockdown<");
                Assert.True((bool)Device(44301, "verso-pass", "switch/status")["switches"][0]["locked"]);
                WaitForState(states, "_D54-0001", "DoorLockdown");

                Execute(system, "_D54-0001", "CmdDoorNormal", events, "HIP>command_door_normal_operation<");
                // Hold run after Normal leaves switch 0 unlocked and held.
                Execute(system, "_D54-0001", "CmdDoorHold", events, "HIP>command_door_hold<");
                var lockSwitch = Device(44301, "verso-pass", "switch/status")["switches"][0];
                Assert.False((bool)lockSwitch["locked"]);
                Assert.True((bool)lockSwitch["held"]);
                WaitForState(states, "_D54-0001", "DoorHold");

                Execute(system, "_D54-0001", "CmdDoorNormal", events, "HIP>command_door_normal_operation<");
                // After Normal the switch is no longer held; Trigger then sets it active.
                Assert.False((bool)Device(44301, "verso-pass", "switch/status")["switches"][0]["held"]);
                Execute(system, "_D54-0001", "CmdDoorTrigger", events, "HIP>command_door_trigger<");
                Assert.True((bool)Device(44301, "verso-pass", "switch/status")["switches"][0]["active"]);
                // A trigger shows first as DoorUnlock and later as DoorClosed; the last wait wants
                // DoorClosed alone, with no lockdown or hold state left with it.
                WaitForState(states, "_D54-0001", "DoorUnlock");
                WaitForState(states, "_D54-0001", "DoorClosed");
                DeviceServerFixture.Wait(() => states.Last(s => s.OperationableInstanceId == "_D54-0001").StateTypeIds.Length == 1);
            }
            finally
            {
                // Disconnect sits in finally, so a failed assert doesn't leave the system
                // connected for the next test in the collection.
                system.ConnectionManager.Disconnect();
            }
        }

        [Fact]
        public void Commands_OnTheLegacyApi_LockBothAccessPointsAndRefuseHold()
        {
            var states = new ConcurrentQueue<ACState>();
            var events = new ConcurrentQueue<ACEvent>();
            var system = _server.Connect(states, events);
            try
            {
                // Unit _D54-0002 uses the legacy access-point API at port 44302, where lockdown
                // locks both access points the intercom lists, hence true, true.
                Execute(system, "_D54-0002", "CmdDoorLockdown", events, "HIP>command_door_lockdown<");
                Assert.Equal(new[] { true, true }, Device(44302, "force-pass", "accesspoint/status")["accessPoints"].Select(ap => (bool)ap["locked"]));
                WaitForState(states, "_D54-0002", "DoorLockdown");

                Execute(system, "_D54-0002", "CmdDoorNormal", events, "HIP>command_door_normal_operation<");
                Assert.Equal(new[] { false, false }, Device(44302, "force-pass", "accesspoint/status")["accessPoints"].Select(ap => (bool)ap["locked"]));
                DeviceServerFixture.Wait(() => !states.Last(s => s.OperationableInstanceId == "_D54-0002").StateTypeIds.Contains("DoorLockdown"));

                // Hold is refused here with a fixed message and fires no event. The queue is empty
                // only because each Execute above dequeued its own event.
                var hold = system.CommandManager.ExecuteCommand("_D54-0002", "CmdDoorHold");
                Assert.False(hold.Executed);
                Assert.Equal("Unit does not support Hold", hold.ErrorMessage);
                Assert.Empty(events);
            }
            finally
            {
                system.ConnectionManager.Disconnect();
            }
        }

        [Fact]
        public void Commands_RefusedFireNoEvent()
        {
            var states = new ConcurrentQueue<ACState>();
            var events = new ConcurrentQueue<ACEvent>();
            var system = _server.Connect(states, events);
            try
            {
                // Each refusal must report Executed false; its message is returned so each case
                // can compare its own text.
                string Refusal(string unit, string command)
                {
                    var result = system.CommandManager.ExecuteCommand(unit, command);
                    Assert.False(result.Executed);
                    return result.ErrorMessage;
                }

                // _D99 is not in the configuration, _ACP54-0001 is an access point that takes no
                // commands, and CmdDoorOpen is not a command the door accepts.
                Assert.Equal("Target is not in Active configuration", Refusal("_D99", "CmdDoorTrigger"));
                Assert.Equal("Target does not support commands", Refusal("_ACP54-0001", "CmdDoorTrigger"));
                Assert.Equal("Command CmdDoorOpen not supported", Refusal("_D54-0001", "CmdDoorOpen"));
                Assert.Equal("Communication fail", Refusal("_D54-0005", "CmdDoorTrigger"));
                // A trigger on _D54-0003 succeeds and its event is dequeued unread. Once
                // DoorUnlock is its latest state, a second trigger is refused while the first is
                // still active, and neither refusal fires an event.
                Assert.True(system.CommandManager.ExecuteCommand("_D54-0003", "CmdDoorTrigger").Executed);
                Assert.True(events.TryDequeue(out _));
                WaitForState(states, "_D54-0003", "DoorUnlock");
                Assert.Equal("Door with name Gate currently holds Active state, waiting until process completes", Refusal("_D54-0003", "CmdDoorTrigger"));
                Assert.Empty(events);
            }
            finally
            {
                system.ConnectionManager.Disconnect();
            }

            // Declared outside the using so the system outlives the block; the site edit is in
            // place while Connect runs.
            DORTEFEN.Plugin.DORTEFENSystem mismatched;
            // Device 0's SoftwareVersion is set to 2.31.0.40.5 for this connection; only the
            // events argument is named, so no states are collected.
            using (_server.EditSite(site => site["devices"][0]["SoftwareVersion"] = "2.31.0.40.5"))
                mismatched = _server.Connect(events: events);
            try
            {
                // With that version, lockdown on _D54-0001 is refused with the version-mismatch
                // message and fires no event.
                var lockdown = mismatched.CommandManager.ExecuteCommand("_D54-0001", "CmdDoorLockdown");
                Assert.False(lockdown.Executed);
                Assert.Equal("Failed to perform action lock on door Main entrance. Please ensure your plugin version matches your milestone version", lockdown.ErrorMessage);
                Assert.Empty(events);
            }
            finally
            {
                mismatched.ConnectionManager.Disconnect();
            }
            // The test ends only once switch 0 of the intercom behind port 44303 is inactive
            // again, so the next test in the collection doesn't start with it active.
            DeviceServerFixture.Wait(() => !(bool)Device(44303, "uni\"pass", "switch/status")["switches"][0]["active"]);
        }
    }
}
