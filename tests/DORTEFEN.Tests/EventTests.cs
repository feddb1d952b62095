/*
 * Tests how intercom events become access-control events. One test raises events on a live
 * connection and checks both the resulting events and the door states. The other feeds internal
 * events straight to the event manager, using a hand-made user list and a standalone door, and
 * covers how the credential holder and the event type are chosen. Describe renders an event as its
 * type id, holder ids in brackets, details in quotes and its properties, trimmed so an empty
 * property list leaves no trailing space.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DORTEFEN.Entitites;
using DORTEFEN.JSON.NHIPGetLogPull;
using DORTEFEN.Plugin;
using DORTEFEN.Units;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.Plugin;
using Xunit;
using static DORTEFEN.Tests.DeviceServerFixture;

namespace DORTEFEN.Tests
{
    [Collection("DeviceServer")]
    public class EventTests
    {
        private readonly DeviceServerFixture _server;

        public EventTests(DeviceServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// For example, a denial for one holder with no details and no properties renders as
        /// AccessControl.Denied.Credential [id] ''.
        /// </summary>
        private static string Describe(ACEvent e)
        {
            return $"{e.EventTypeId} [{string.Join(",", e.CredentialHolderIds)}] '{e.Details}' {string.Join(",", e.Properties.Select(p => $"{p.Key}={p.Value}"))}".TrimEnd();
        }

        [Fact]
        public void IntercomEvents_BecomeAccessControlEvents()
        {
            var states = new ConcurrentQueue<ACState>();
            var events = new ConcurrentQueue<ACEvent>();
            var system = _server.Connect(states, events);
            try
            {
                // Holders have to be loaded first, or the card below could not be matched to
                // anyone.
                DeviceServerFixture.Wait(() => system.CredentialHolderManager.GetCredentialHolder(Anna) != null);
                // The card is invalid, so access is denied, yet its uid still maps to a known
                // holder, who is named in the event.
                _server.Raise(44301, "CardEntered", new { valid = false, uid = "0012345678" });
                // The plate recognition and the authentication share session 7, and the test
                // expects one granted event that carries the plate, not two separate events.
                _server.Raise(44301, "LicensePlateRecognized", new { valid = true, licensePlate = "1AB2345", session = 7, uuid = Anna });
                _server.Raise(44301, "UserAuthenticated", new { uuid = Anna, session = 7 });
                _server.Raise(44301, "DoorOpenTooLong", new { state = "in" });
                // Four events are raised but three are expected, because the plate and the
                // authentication combine.
                DeviceServerFixture.Wait(() => events.Count == 3);

                Assert.Equal(new[]
                {
                    $"AccessControl.Denied.Credential [{Anna}] ''",
                    $"AccessControl.AccessGranted.Credential [{Anna}] '' License Plate=1AB2345",
                    "Door.State.DoorAlarm:DoorOpenTooLong [] ''"
                }, events.Select(Describe));
                // The message carries the internal event name.
                Assert.Equal("HIP>door_control_access_denied_credential<", events.First().Message);
                Assert.All(events, e => Assert.Equal("_D54-0001", e.SourceId));
                // The open-too-long alarm also shows up as a door state.
                DeviceServerFixture.Wait(() => states.Last().StateTypeIds.Contains("DoorOpenTooLong"));
                _server.Raise(44301, "DoorOpenTooLong", new { state = "out" });
                // Ending the alarm returns the door to a plain DoorClosed state.
                DeviceServerFixture.Wait(() => states.Last().StateTypeIds.SequenceEqual(new[] { "DoorClosed" }));
            }
            finally
            {
                system.ConnectionManager.Disconnect();
            }
        }

        [Fact]
        public void CreateHIPClientEvent_FindsTheHolderAndTheEventKind()
        {
            // No connection is made; Init(null) and a hand-built user list are enough for creating
            // events.
            var system = new DORTEFENSystem();
            system.Init(null);
            var fired = new List<ACEvent>();
            system.EventManager.EventsOccurred += events => fired.AddRange(events);
            ((ISystem)system).CredentialHolderManager.UpdateUsers(new List<User>
            {
                new User { Id = new Guid(Anna), Name = "Anna", Company = new User.NamedItem { Name = "Acme" }, MobileKey = "mk-anna",
                    Cards = { new User.Card { Identification = "0012345678" } } },
                new User { Id = new Guid(John), Name = "John", Company = new User.NamedItem { Name = "Acme" },
                    Codes = { new User.Code { SwitchCode = "5678" } } }
            });
            var manager = ((ISystem)system).EventManager;
            using (var door = new HIPClient(new ACUnit("_D1", "Door", "Door", new ACProperty[0], "DoorUnit")))
            {
                // Clears the list before each call and returns the single event fired, or null
                // when none fired; SingleOrDefault throws if more than one was fired.
                string Create(HIPInternalEvent ev, IParams parameters = null)
                {
                    fired.Clear();
                    manager.CreateHIPClientEvent(ev, door, parameters);
                    return fired.Select(Describe).SingleOrDefault();
                }

                // A card uid that matches a user's card finds that holder.
                Assert.Equal($"AccessControl.Denied.Credential [{Anna}] ''", Create(HIPInternalEvent.AccessDenied, new ParamsCardEntered { Uid = "0012345678" }));
                // An unknown uid gives CredentialNotFound with no holder.
                Assert.Equal("AccessControl.Denied.CredentialNotFound [] ''", Create(HIPInternalEvent.AccessDenied, new ParamsCardEntered { Uid = "999" }));
                // A Uuid is used when the uid matches no card.
                Assert.Equal($"AccessControl.Denied.Credential [{John}] ''", Create(HIPInternalEvent.AccessDenied, new ParamsCardEntered { Uid = "999", Uuid = John }));
                // Codes are matched against a user's switch code and mobile key ids against the
                // user's key.
                Assert.Equal($"AccessControl.Denied.Credential [{John}] ''", Create(HIPInternalEvent.AccessDenied, new ParamsCodeEntered { Code = "5678" }));
                Assert.Equal($"AccessControl.Denied.Credential [{Anna}] ''", Create(HIPInternalEvent.AccessDenied, new ParamsMobKeyEntered { AuthId = "mk-anna" }));
                // A finger event with no Uuid cannot be matched to anyone.
                Assert.Equal("AccessControl.Denied.CredentialNotFound [] ''", Create(HIPInternalEvent.AccessDenied, new ParamsFingerEntered()));
                Assert.Equal($"AccessControl.Denied.Credential [{John}] ''", Create(HIPInternalEvent.AccessDenied, new ParamsFingerEntered { Uuid = John }));
                // An unknown plate appears in the details and as a property.
                Assert.Equal("AccessControl.Denied.CredentialNotFound [] 'Unknown license plate 1XY' License Plate=1XY",
                    Create(HIPInternalEvent.AccessDenied, new ParamsLicensePlateRecognized { LicensePlate = "1XY" }));
                // The rejection reason becomes the details, split and lower-cased with a leading
                // space: InvalidCard becomes ' invalid card'.
                Assert.Equal($"AccessControl.Denied.Credential [{Anna}] ' invalid card' License Plate=1AB",
                    Create(HIPInternalEvent.AccessDenied, new ParamsUserRejected { Uuid = Anna, Reason = "InvalidCard", LicensePlate = "1AB" }));
                Assert.Equal($"AccessControl.AccessGranted.Credential [{John}] ''", Create(HIPInternalEvent.AccessGranted, new ParamsUserAuthenticated { Uuid = John }));
                // A grant that has only a plate finds no holder and adds no plate property.
                Assert.Equal("AccessControl.AccessGranted.Credential [] ''", Create(HIPInternalEvent.AccessGranted, new ParamsUserAuthenticated { LicensePlate = "1AB" }));

                // Door events map to physical-state or alarm event ids.
                Assert.Equal("Door.State.DoorPhysicalState:Open [] ''", Create(HIPInternalEvent.DoorOpen));
                Assert.Equal("Door.State.DoorPhysicalState:Closed [] ''", Create(HIPInternalEvent.DoorClose));
                Assert.Equal("Door.State.DoorAlarm:DoorForcedOpen [] ''", Create(HIPInternalEvent.DoorForcedOpen));
                Assert.Equal("Door.State.DoorAlarm:DoorOpenTooLong [] ''", Create(HIPInternalEvent.DoorOpenTooLong));
                Assert.Equal("Door.State.DoorAlarm:TamperSwitchActivated [] ''", Create(HIPInternalEvent.TamperSwitchActivated));
                Assert.Equal("Door.State.DoorAlarm:Normal [] ''", Create(HIPInternalEvent.DoorNormal));
                // An undefined event kind fires nothing.
                Assert.Null(Create((HIPInternalEvent)99));
            }
        }
    }
}
