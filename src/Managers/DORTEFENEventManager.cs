/*
 * Turns the events raised by each HIPClient unit into access control events for the base
 * ACEventManager. Start subscribes to EventOccurred on every HIPClient in the active
 * configuration, and Stop unsubscribes the same way; each walks the configuration as it stands
 * when it is called. CreateHIPClientEvent maps each internal event to an event type key and a
 * message, resolves the credential holder for access events and fires one event per call. Events
 * it cannot map are logged and dropped.
 */
using DORTEFEN.JSON.NHIPGetLogPull;
using DORTEFEN.Plugin;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using VideoOS.Platform.AccessControl.Plugin;

namespace DORTEFEN.Managers
{
    public class DORTEFENEventManager : ACEventManager
    {
        private ISystem _system;
        static readonly ILogger logger = Logger.GetLogger<DORTEFENEventManager>();

        internal DORTEFENEventManager(ISystem system)
        {
            _system = system;
        }

        internal void Start()
        {
            foreach (var item in _system.ConfigurationManager.ActiveConfiguration.Values)
            {
                if (item is Units.HIPClient client)
                    client.EventOccurred += ClientEventOccurred;
            }
        }

        internal void Stop()
        {
            foreach (var item in _system.ConfigurationManager.ActiveConfiguration.Values)
            {
                if (item is Units.HIPClient client)
                    client.EventOccurred -= ClientEventOccurred;
            }
        }

        private void ClientEventOccurred(HIPInternalEvent ev, Units.HIPClient client, IParams result)
        {
            CreateHIPClientEvent(ev, client, result);
        }

        internal void CreateHIPClientEvent(HIPInternalEvent ev, Units.HIPClient client, IParams result)
        {
            string key;
            string message = null;
            string details = null;
            string user = null;
            var eventProperties = new List<ACProperty>();

            switch (ev)
            {
                case HIPInternalEvent.AccessGranted:
                    {
                        // Only an authenticated result with a non-empty Uuid names the holder; any
                        // other result still yields a granted event, just without a credential
                        // holder.
                        if (result is ParamsUserAuthenticated authResult && !string.IsNullOrEmpty(authResult.Uuid))
                        {
                            user = authResult.Uuid;

                            if (!string.IsNullOrEmpty(authResult.LicensePlate))
                                eventProperties.Add(new ACProperty(EventProperty.LicensePlate, authResult.LicensePlate));
                        }
                        key = "AccessControl.AccessGranted.Credential";
                        message = Resources.StringResources.Event_DoorControlAccessGrantedCredential;
                    }
                    break;

                case HIPInternalEvent.AccessDenied:
                    {
                        // Each branch prefers the Uuid sent with the event. ?? falls back to a
                        // credential holder cache lookup only when Uuid is null, not when it is
                        // empty. Finger entries have no fallback, and result types not listed here
                        // leave user null.
                        switch (result)
                        {
                            case ParamsCardEntered card:
                                user = card.Uuid ?? _system.CredentialHolderManager.GetCredentialHolderByCard(card.Uid);
                                break;

                            case ParamsCodeEntered code:
                                user = code.Uuid ?? _system.CredentialHolderManager.GetCredentialHolderByCode(code.Code);
                                break;

                            case ParamsFingerEntered finger:
                                user = finger.Uuid;
                                break;

                            case ParamsMobKeyEntered mobileKey:
                                user = mobileKey.Uuid ?? _system.CredentialHolderManager.GetCredentialHolderByMobileKey(mobileKey.AuthId);
                                break;

                            case ParamsLicensePlateRecognized license:
                                // The details text is set even when the plate is empty; the
                                // property is added only for a non-empty plate.
                                details = $"Unknown license plate {license.LicensePlate}";
                                if (!string.IsNullOrEmpty(license.LicensePlate))
                                    eventProperties.Add(new ACProperty(EventProperty.LicensePlate, license.LicensePlate));
                                break;

                            case ParamsUserRejected usr:
                                user = usr.Uuid;
                                // FormatHIPReason rewords the reason into lower-case words.
                                details = FormatHIPReason(usr.Reason);

                                if (!string.IsNullOrEmpty(usr.LicensePlate))
                                    eventProperties.Add(new ACProperty(EventProperty.LicensePlate, usr.LicensePlate));
                                break;
                        }

                        // The key separates a denial for an unidentified credential from one where
                        // a holder was found.
                        if (string.IsNullOrEmpty(user)) // Check whether user has been set correctly
                        {
                            key = "AccessControl.Denied.CredentialNotFound";
                            message = Resources.StringResources.Event_DoorControlAccessDeniedCredentialNotFound;
                        }
                        else
                        {
                            key = "AccessControl.Denied.Credential";
                            message = Resources.StringResources.Event_DoorControlAccessDeniedCredential;
                        }
                    }
                    break;

                case HIPInternalEvent.DoorForcedOpen:
                    key = "Door.State.DoorAlarm:DoorForcedOpen";
                    message = Resources.StringResources.Event_DoorAlarmForcedOpen;
                    break;

                case HIPInternalEvent.DoorOpenTooLong:
                    key = "Door.State.DoorAlarm:DoorOpenTooLong";
                    message = Resources.StringResources.Event_DoorAlarmDoorOpenTooLong;
                    break;

                case HIPInternalEvent.DoorOpen:
                    key = "Door.State.DoorPhysicalState:Open";
                    message = Resources.StringResources.Event_DoorStateOpen;
                    break;

                case HIPInternalEvent.DoorClose:
                    key = "Door.State.DoorPhysicalState:Closed";
                    message = Resources.StringResources.Event_DoorStateClosed;
                    break;

                case HIPInternalEvent.DoorNormal:
                    key = "Door.State.DoorAlarm:Normal";
                    message = Resources.StringResources.Event_DoorAlarmNormal;
                    break;

                case HIPInternalEvent.TamperSwitchActivated:
                    key = "Door.State.DoorAlarm:TamperSwitchActivated";
                    message = Resources.StringResources.Event_DoorAlarmStateTamperSwitchActivated;
                    break;

                default:
                    // Unmapped events return here, so no event is fired for them.
                    ACUtil.Log(false, nameof(DORTEFENEventManager), "Unable to identify Event:" + ev.ToString());
                    return;
            }

            // An empty array, not null, is passed when no holder is known.
            var credHolders = string.IsNullOrEmpty(user) ? new string[0] : new string[] { user };

            // Each event gets a fresh Guid id, the client's Id as its source and the current UTC
            // time.
            var acEvent = new ACEvent(System.Guid.NewGuid().ToString(), key, client.Id, DateTime.UtcNow, message, details, credHolders, null, eventProperties);

            logger.Debug("Event triggered: " + key);
            FireEventsOccurred(acEvent);
        }

        /// <summary>
        /// Wraps a single event in a one-element array for the base class overload.
        /// </summary>
        internal void FireEventsOccurred(ACEvent acEvent)
        {
            FireEventsOccurred(new[] { acEvent });
        }

        private string FormatHIPReason(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // Inserts a space before each upper-case letter that follows a lower-case one or comes
            // before one, then lower-cases the whole text. For example, "InvalidCard" becomes "
            // Invalid Card" and then " invalid card", which keeps the leading space added before
            // the first capital. Null or empty text is returned unchanged.
            return Regex.Replace(text, "((?<=[a-z])[A-Z]|[A-Z](?=[a-z]))", " $1").ToLower();
        }

        #region Private methods

        private void LogInfo(string message)
        {
            MilestoneLogger.LogInfo(nameof(DORTEFENEventManager), message);
        }

        private void LogError(string message)
        {
            MilestoneLogger.LogError(nameof(DORTEFENEventManager), message);
        }

        #endregion
    }
}
