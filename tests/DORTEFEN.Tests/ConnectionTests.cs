/*
 * Tests the live connection to the device server: the states each door and the server fire, state
 * queries, door commands, device events that drive state changes, disconnect and reconnect, and
 * closing. It also checks the door status rules on a standalone HIPClient. Describe renders a
 * state as its type ids joined by commas, a space, then the icon key, so one string pins both.
 * Most tests connect through the fixture, which waits until every door has a state, and disconnect
 * in finally so the shared server is idle for the next test.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using DORTEFEN.Plugin;
using DORTEFEN.Units;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.Plugin;
using Xunit;
using static DORTEFEN.Units.HIPClient;

namespace DORTEFEN.Tests
{
    [Collection("DeviceServer")]
    public class ConnectionTests
    {
        private readonly DeviceServerFixture _server;

        public ConnectionTests(DeviceServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// For example, a DoorClosed id with the DoorClosed icon gives "DoorClosed DoorClosed",
        /// while a state with no ids and no icon gives a single space.
        /// </summary>
        private static string Describe(ACState state)
        {
            return string.Join(",", state.StateTypeIds) + " " + state.IconKey;
        }

        /// <summary>
        /// Any state recorded for the instance counts, including earlier ones, so this proves only
        /// that the state occurred at some point, not that it is current.
        /// </summary>
        private static void WaitFor(ConcurrentQueue<ACState> states, string id, string stateTypeId)
        {
            DeviceServerFixture.Wait(() => states.Any(s => s.OperationableInstanceId == id && s.StateTypeIds.Contains(stateTypeId)));
        }

        [Fact]
        public void Connect_LogsInTheIntercomsAndFiresTheirStates()
        {
            var states = new ConcurrentQueue<ACState>();
            DORTEFENSystem system;
            // The second device's password is replaced only while connecting, and the using block
            // restores the site once Connect returns.
            using (_server.EditSite(site => site["devices"][1]["Password"] = "d3Jvbmc="))
                system = _server.Connect(states);
            system.ConnectionManager.Disconnect();

            // Groups keep the order in which instances first appear, and each entry holds the
            // first state fired for its instance after connecting.
            var last = states.GroupBy(s => s.OperationableInstanceId).ToDictionary(g => g.Key, g => Describe(g.First()));
            Assert.Equal("ServerConnected ServerConnected", last["ASCServerID"]);
            Assert.Equal("DoorClosed DoorClosed", last["_D54-0001"]);
            // The second door, whose login was made to fail, reports a fault with the error icon.
            Assert.Equal("DoorFault DoorError", last["_D54-0002"]);
            // The Gate's password holds a quote (site.json).
            Assert.Equal("DoorOk DoorClosedWithoutSensor", last["_D54-0003"]);
            // The fifth door reports the same fault state.
            Assert.Equal("DoorFault DoorError", last["_D54-0005"]);
        }

        [Fact]
        public void GetStates_GivesDoorsAccessPointsAndTheConnectedServer()
        {
            var system = _server.Connect();
            try
            {
                // Mixes doors, an access point and the server in one query, and the results are
                // compared in the order they were asked for.
                var states = system.StateManager.GetStates(new[] { "_D54-0001", "_ACP54-0001", "_D54-0003", "ASCServerID" }).Select(Describe);

                // The access point has no state ids and no icon, so it renders as a lone space.
                Assert.Equal(new[] { "DoorClosed DoorClosed", " ", "DoorOk DoorClosedWithoutSensor", "ServerConnected ServerConnected" }, states);
            }
            finally
            {
                system.ConnectionManager.Disconnect();
            }
        }

        [Fact]
        public void StatesChanged_FollowsTheDoor()
        {
            var states = new ConcurrentQueue<ACState>();
            var system = _server.Connect(states);
            try
            {
                // 44301 is the first door's site port; Raise adds 1000 to reach the port that
                // device actually listens on.
                _server.Raise(44301, "DoorStateChanged", new { state = "opened" });
                WaitFor(states, "_D54-0001", "DoorOpen");
                Assert.True(system.CommandManager.ExecuteCommand("_D54-0001", "CmdDoorHold").Executed);
                WaitFor(states, "_D54-0001", "DoorHold");
                Assert.True(system.CommandManager.ExecuteCommand("_D54-0001", "CmdDoorNormal").Executed);
                Assert.True(system.CommandManager.ExecuteCommand("_D54-0001", "CmdDoorLockdown").Executed);
                WaitFor(states, "_D54-0001", "DoorLockdown");
                Assert.True(system.CommandManager.ExecuteCommand("_D54-0001", "CmdDoorNormal").Executed);
                Assert.True(system.CommandManager.ExecuteCommand("_D54-0001", "CmdDoorTrigger").Executed);
                WaitFor(states, "_D54-0001", "DoorUnlock");
                // Waits for the unlock pulse to end, which is when the latest state no longer
                // lists DoorUnlock.
                DeviceServerFixture.Wait(() => !states.Last().StateTypeIds.Contains("DoorUnlock"));
                // Blocked switches show up as DoorBlocked on the door.
                _server.Raise(44301, "SwitchesBlocked", new { state = "in" });
                WaitFor(states, "_D54-0001", "DoorBlocked");
                _server.Raise(44301, "SwitchesBlocked", new { state = "out" });
                // Both out and close are raised before waiting, so the final wait only needs to
                // see DoorClosed.
                _server.Raise(44301, "DoorStateChanged", new { state = "closed" });
                WaitFor(states, "_D54-0001", "DoorClosed");
            }
            finally
            {
                system.ConnectionManager.Disconnect();
            }
        }

        [Fact]
        public void Disconnect_FiresTheServerOfflineAndStopsPolling()
        {
            var states = new ConcurrentQueue<ACState>();
            var events = new ConcurrentQueue<ACEvent>();
            var system = _server.Connect(states, events);
            // The users are in first: Disconnect waits for a running user fetch, which the pause would hold.
            DeviceServerFixture.Wait(() => ((ISystem)system).CredentialHolderManager.GetHolders().Any());

            // The intercoms' pulls still wait for their answers when the clients are disposed.
            using (_server.Pause())
            {
                // The one-second sleep with the server paused leaves the door requests sent but
                // unanswered before disconnecting.
                Thread.Sleep(1000);
                // Disconnect has to finish even though those requests never get an answer.
                system.ConnectionManager.Disconnect();
            }

            // The last state is the server going offline with the disconnected icon.
            Assert.Equal("ServerConnectionFailed ServerDisconnected", Describe(states.Last()));
            Assert.Equal("ServerConnectionFailed", system.StateManager.GetStates(new[] { "ASCServerID" }).Single().StateTypeIds.Single());
            // After disconnecting, an event raised on the device must produce no event within 1.5
            // seconds, which shows that polling has stopped.
            Thread.Sleep(1000);
            _server.Raise(44301, "TamperSwitchActivated", new { state = "in" });
            Thread.Sleep(1500);
            Assert.Empty(events);
            // The door keeps its last known state after disconnect instead of being cleared.
            Assert.Equal("DoorClosed DoorClosed", Describe(system.StateManager.GetStates(new[] { "_D54-0001" }).Single()));
            Assert.False(((ISystem)system).ConnectionManager.IsConnected);

            // Counts the door's states so far, so the wait below needs one new state fired after
            // reconnecting.
            var doorStates = states.Count(s => s.OperationableInstanceId == "_D54-0001");
            system.ConnectionManager.Connect();
            DeviceServerFixture.Wait(() => states.Count(s => s.OperationableInstanceId == "_D54-0001") > doorStates);
            _server.Raise(44301, "TamperSwitchActivated", new { state = "out" });
            // Tamper going out after the reconnect arrives as a normal alarm event, which shows
            // that polling has resumed.
            DeviceServerFixture.Wait(() => events.Any(e => e.EventTypeId == "Door.State.DoorAlarm:Normal"));
            system.ConnectionManager.Disconnect();
        }

        [Fact]
        public void Close_UnloadsTheConfigurationAndEmptiesThePlugin()
        {
            var system = _server.Connect();
            system.ConnectionManager.Disconnect();

            // Closing after a disconnect empties the active configuration.
            system.Close();

            Assert.Empty(((ISystem)system).ConfigurationManager.ActiveConfiguration);
            // A plug-in that is initialised and then closed reports no property definitions and no
            // icons.
            var plugin = new DORTEFENPlugin();
            plugin.Init();
            plugin.Close();
            Assert.Empty(plugin.GetPropertyDefinitions());
            Assert.Empty(plugin.GetIcons());
        }

        [Fact]
        public void DoorStatus_RulesOfStatesIconsAndLockdown()
        {
            // A standalone door unit with firmware 2.35 needs no server; setting its fields
            // directly changes what Status reports.
            using (var door = new HIPClient(new ACUnit("_D1", "Door", "Door", new[] { new ACProperty("softwareVersion", "2.35.0.1.1") }, "DoorUnit")))
            {
                // Without a door sensor, the door reads OK with the closed-without-sensor icon.
                door.DoorSensor = DoorSensorState.Unavailable;
                Assert.Equal("DoorOk DoorClosedWithoutSensor", Describe(door.Status));
                door.LockdownState = DoorLockdownState.On;
                door.HoldState = DoorHoldState.On;
                // With both lockdown and hold on, only DoorLockdown is listed, and the icon is
                // closed and locked.
                Assert.Equal("DoorOk,DoorLockdown DoorClosedLocked", Describe(door.Status));
                door.DoorSensor = DoorSensorState.Available;
                // Once a sensor is available but the physical state is unknown, the door reads
                // unknown, while lockdown stays listed.
                Assert.Equal("DoorUnknown,DoorLockdown DoorUnknown", Describe(door.Status));
                door.LockdownState = DoorLockdownState.Off;
                door.State = DoorPhysicalState.Closed;
                door.AlarmState = DoorAlarmState.DoorOpenTooLong;
                // Hold shows once lockdown is off, and the alarm is listed between the physical
                // state and hold.
                Assert.Equal("DoorClosed,DoorOpenTooLong,DoorHold DoorClosedUnlocked", Describe(door.Status));
                door.HoldState = DoorHoldState.Off;
                door.AlarmState = DoorAlarmState.Normal;
                door.State = DoorPhysicalState.Open;
                door.SwitchState = DoorSwitchState.Active;
                door.SwitchBlockedState = DoorSwitchBlockedState.Active;
                // An active switch adds DoorUnlock and an active block adds DoorBlocked, both
                // after the physical state.
                Assert.Equal("DoorOpen,DoorUnlock,DoorBlocked DoorOpenLocked", Describe(door.Status));
                door.State = DoorPhysicalState.Fault;
                // A fault changes the icon to DoorError.
                Assert.Equal("DoorError", door.Status.IconKey);

                // The door's lockdown combines its access points: one on and one off gives off.
                door.LockdownStateAp[0] = DoorLockdownState.On;
                door.LockdownStateAp[1] = DoorLockdownState.Off;
                Assert.Equal(DoorLockdownState.Off, door.LockdownState);
                // Disabling the access point that is off leaves only the one that is on, so the
                // door reads on.
                door.ApEnabled[1] = false;
                Assert.Equal(DoorLockdownState.On, door.LockdownState);
                // With no access point enabled, the door reads off.
                door.ApEnabled[0] = false;
                Assert.Equal(DoorLockdownState.Off, door.LockdownState);
                door.LockdownStateAp[0] = door.LockdownStateAp[1] = DoorLockdownState.Unknown;
                // Setting both access points to unknown gives unknown, even with both disabled.
                Assert.Equal(DoorLockdownState.Unknown, door.LockdownState);
            }
        }
    }
}
