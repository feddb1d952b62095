/*
 * Keeps the state of one door device in step with its HTTP API and turns the device's log events
 * into access-control events and state changes. The constructor reads connection settings from the
 * unit's properties. Init then logs in, loads the firmware version, subscribes to the log events
 * this class handles and reads door, switch, lockdown and blocked state. After that it starts a
 * one-shot 500 ms timer that pulls new events, processes them and re-arms itself. A failed pull or
 * an exception clears the session and runs Init again, and a five-minute timer reruns Init while
 * the door is in Fault. Commands call the switch or lockdown endpoints with the session id, and
 * Status turns the state fields into state ids and an icon key.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using VideoOS.Platform.AccessControl.Plugin;
using VideoOS.Platform.AccessControl.Elements;
using System.Net;
using VideoOS.Platform.AccessControl;
using DORTEFEN.JSON;
using DORTEFEN.JSON.NHIPGetLogPull;
using NHIPGetLogPull = DORTEFEN.JSON.NHIPGetLogPull;
using DORTEFEN.Common;
using System.Timers;
using Newtonsoft.Json.Linq;
using Timer = System.Timers.Timer;
using Newtonsoft.Json;
using DORTEFEN.Plugin;
using DORTEFEN.Resources;

namespace DORTEFEN.Units
{
    class HIPClient : IUnit, IDisposable
    {
        private static readonly ILogger logger = Logger.GetLogger<HIPClient>();
        #region CONSTANTS
        /// <summary>
        /// How long a recognised plate stays attached to a later user event with the same session;
        /// FillLicensePlate compares DateTime.Now minus the recording time against this.
        /// </summary>
        private static readonly TimeSpan LicensePlateValidSessionInterval = TimeSpan.FromSeconds(60);
        #endregion
        #region FIELDS
        /// <summary>
        /// Created anew by each Init, so it is null until the first Init; the command methods test
        /// for that and answer "Unit is not ready".
        /// </summary>
        private WebClient _client;
        /// <summary>
        /// One-shot pull timer, replaced on every successful Init and re-armed only by its own
        /// handler.
        /// </summary>
        private Timer _eventTimer;
        private readonly Timer _checkStatusTimer;
        /// <summary>
        /// Event names reported by /api/log/caps; SubscribeEvents intersects them with the names
        /// this class can process.
        /// </summary>
        private List<string> _supportedEvents;
        /// <summary>
        /// Subscription id returned by /api/log/subscribe and sent with every /api/log/pull.
        /// </summary>
        private ulong _subscribeId;
        /// <summary>
        /// Session id from the login reply, appended to every later request; it changes only when
        /// Connect logs in again.
        /// </summary>
        private string _sid;
        /// <summary>
        /// Lets Connect skip the login; Init's catch and ReInit clear it so that the next Init
        /// starts a new session.
        /// </summary>
        private bool _isConnected = false;
        /// <summary>
        /// Set by Dispose to stop the pull loop and cleared again by Init.
        /// </summary>
        private bool _disposing = false;
        /// <summary>
        /// Built once in the constructor from product name and software version; it decides between
        /// the legacy and newer lockdown APIs and whether hold and lockdown are offered.
        /// </summary>
        private readonly Features _features;
        /// <summary>
        /// Firmware version read from the device; IsCorrectVersion compares it with the version the
        /// features were built for.
        /// </summary>
        private Version _currentVersion;

        /// <summary>
        /// Stays null when no door sensor input is configured, and LoadDoorStatus then skips the
        /// sensor read.
        /// </summary>
        private string _doorSensorPort;
        /// <summary>
        /// XORed with the raw input state, so an inverted sensor reports Open when the input is
        /// off.
        /// </summary>
        private bool _doorSensorInverted;
        /// <summary>
        /// Number of the lock switch; it is 1 until the door configuration supplies the real one,
        /// and only events for this switch change SwitchState.
        /// </summary>
        private int _lockSwitch = 1;
        private ParamsLicensePlateRecognized _lastLicensePlate;
        private DateTime _lastLicensePlateTime;
        #endregion

        #region PROPERTIES
        /// <summary>
        /// These auto-properties start at their enum's zero member (Unknown, or Normal for
        /// AlarmState) until Init loads them or an event sets them.
        /// </summary>
        internal DoorPhysicalState State { get; set; }
        internal DoorAlarmState AlarmState { get; set; }
        internal DoorSwitchState SwitchState { get; set; }
        internal DoorSwitchBlockedState SwitchBlockedState { get; set; }
        internal DoorSensorState DoorSensor { get; set; }
        /// <summary>
        /// Combines the two per-AP lockdown values into one door value, weighing only the APs that
        /// are enabled.
        /// </summary>
        internal DoorLockdownState LockdownState { 
            get
            {
                // Checked before enablement, so with nothing loaded the result is Unknown even
                // when neither AP is enabled.
                if (LockdownStateAp[0] == DoorLockdownState.Unknown && LockdownStateAp[1] == DoorLockdownState.Unknown) return DoorLockdownState.Unknown;
                if (!ApEnabled[0] && !ApEnabled[1]) return DoorLockdownState.Off; // none of AP is enabled -> lockdown switch does not do anything
                else if (ApEnabled[0] ^ ApEnabled[1]) // just one is enabled, make a sense of the state by only considering the enabled one
                {
                    // Example: ApEnabled {true, false} and LockdownStateAp {On, Off} read slot 0
                    // and give On; an Unknown in the enabled slot gives Off.
                    return LockdownStateAp[ApEnabled[0] ? 0 : 1] == DoorLockdownState.On ? DoorLockdownState.On : DoorLockdownState.Off;  // do not recognize Unknown
                }
                else // both are enabled, we will return lockdown state just if both are in lockdown state
                {
                    // Example: both enabled with {On, Unknown} gives Off; both slots must be On to
                    // give On.
                    return LockdownStateAp[0] == DoorLockdownState.On && LockdownStateAp[1] == DoorLockdownState.On ? DoorLockdownState.On : DoorLockdownState.Off;
                }
            }
            // Writes the same value to both slots, so a switch-level lock flag counts for both
            // APs.
            set
            {
                LockdownStateAp[0] = value;
                LockdownStateAp[1] = value;
            }
        }
        /// <summary>
        /// Slot 0 and slot 1 are filled by LoadLockdownStatus and by ApLockStateChanged events,
        /// which index by the event's AP number.
        /// </summary>
        internal DoorLockdownState[] LockdownStateAp { get; } = new DoorLockdownState[2] { DoorLockdownState.Unknown, DoorLockdownState.Unknown };
        /// <summary>
        /// Both default to true, so both APs count until the AP configuration says otherwise; Init
        /// does not reset them, so earlier loaded values stay.
        /// </summary>
        internal bool[] ApEnabled { get; } = new bool[2] { true, true };
        internal DoorHoldState HoldState { get; set; }
        /// <summary>
        /// Raised with this instance once after each successful Init and whenever an event changes
        /// state that Status shows.
        /// </summary>
        internal event Action<HIPClient> StatusChanged;
        /// <summary>
        /// The params argument is null for alarm and door open/close events, and the event's parsed
        /// parameters for access events.
        /// </summary>
        internal event Action<HIPInternalEvent, HIPClient, IParams> EventOccurred;
        #endregion

        #region CONSTRUCTOR
        // for Dispose
        internal HIPClient()
        {
        }

        /// <summary>
        /// Only copies settings; no network call happens until Init, although the fault-check timer
        /// already runs.
        /// </summary>
        public HIPClient(ACUnit unit)
        {
            this._id = unit.Id;
            this._name = unit.Name;

            _checkStatusTimer = new Timer(5 * 60 * 1000); // refresh status timer every 5 minutes
            _checkStatusTimer.Elapsed += _checkStatusTimer_Elapsed;
            _checkStatusTimer.Start();

            // Keys that are not listed are ignored, and a key that appears twice leaves its last
            // value.
            foreach (var property in unit.Properties)
            {
                if ("ipAddress" == property.Key)
                {
                    _ipAddress = property.Value;
                }
                else if ("port" == property.Key)
                {
                    // ushort.Parse throws on text that is not a number from 0 to 65535, for
                    // example "70000", and the constructor then fails.
                    _port = ushort.Parse(property.Value);
                }
                else if ("productName" == property.Key)
                {
                    _productName = property.Value;
                }
                else if ("serialNumber" == property.Key)
                {
                    _serialNumber = property.Value;
                }
                else if ("login" == property.Key)
                {
                    _login = property.Value;
                }
                else if ("password" == property.Key)
                {
                    _password = property.Value;
                }
                else if ("softwareVersion" == property.Key)
                {
                    _softwareVersion = property.Value;
                }
            }

            // Built after the loop so that it sees the parsed product name and version; missing
            // keys pass null.
            _features = new Features(_productName, _softwareVersion);
        }

        /// <summary>
        /// Runs on a thread-pool thread every five minutes and reruns Init only when the door state
        /// is Fault; any other state is left alone.
        /// </summary>
        private void _checkStatusTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // force reconnect in case the unit was in fault withous load events
            // one of possible issue is that the status is incorrect event the device is functionl
            // since state is loaded just on specific events
            if (this.State == DoorPhysicalState.Fault)
            {
                this.Init();
            }
        }
        #endregion

        #region CONNECT
        /// <summary>
        /// Returns at once when a session exists, so a repeated Init reuses _sid unless
        /// _isConnected was cleared first.
        /// </summary>
        private void Connect()
        {
            logger.Trace($"Try to connect {_name} ({_id})");

            if (_isConnected) return;
            int loginRetry = 0;
            // Up to three login attempts; each failure is logged before the next try.
            while (true)
            {
                loginRetry++;
                try
                {
                    // The stored password is decrypted for each attempt and sent in a JSON array
                    // holding one system.login command.
                    string request = JsonConvert.SerializeObject(new[] { new { command = "system.login", user = _login, password = Common.Magic.Decrypt(_password) } });
                    // The sid parameter is empty because no session exists yet.
                    JArray res = _client.PostRaw("/ajax?sid=", request);
                    // A reply whose status is not "ok" throws here and counts as a failed attempt,
                    // the same as a network error.
                    if ((string)res[0]["status"] != "ok")
                        throw new Exception("Login failed!");
                    _sid = (string)res[0]["sid"];
                    _isConnected = true;
                    logger.Debug($"Connected to {_name} ({_id})");
                    break;
                }
                catch (Exception ex)
                {
                    LogException(ex);
                    // The third failure is rethrown to Init, whose catch marks the door as Fault.
                    if (loginRetry >= 3) throw;
                }
            }
        }
        #endregion

        #region INIT
        /// <summary>
        /// The load steps depend on their order: login supplies _sid, the event list must exist
        /// before subscribing, and the door configuration sets _doorSensorPort and _lockSwitch
        /// before the door and switch status reads use them.
        /// </summary>
        internal void Init()
        {
            // A client disposed at disconnect polls again once a later connect initialises it.
            _disposing = false;
            try
            {
                // A port of 0 means none was configured, so 443 is used.
                _client = new WebClient(_ipAddress, _port == 0 ? (ushort)443 : _port);
                Connect();
                LoadVersion();
                LoadSupportedEvents();
                SubscribeEvents();
                // Clears State and AlarmState before the reads, so a door whose sensor cannot be
                // read shows Unknown rather than a state from the previous session.
                ResetStatus();
                LoadApConfiguration();
                LoadDoorConfiguration();
                LoadDoorStatus();
                LoadSwitchStatus();
                // Runs after LoadSwitchStatus, so on legacy devices the per-AP values replace the
                // both-slot value written from the switch's Locked flag.
                LoadLockdownStatus();
                LoadSwitchBlockedStatus();
                // One notification covers everything loaded above.
                StatusChanged?.Invoke(this);
                // The old timer is disposed so that only one pull loop exists after a
                // re-initialisation.
                _eventTimer?.Dispose();
                _eventTimer = new Timer(500);
                // With AutoReset off the timer fires once; the handler re-enables it after each
                // pull, so pulls never overlap and each starts 500 ms after the previous one ends.
                _eventTimer.AutoReset = false;
                _eventTimer.Elapsed += _eventTimer_Elapsed;
                _eventTimer.Enabled = true;
            }
            catch (Exception ex)
            {
                // The next Init logs in again rather than reuse the session of a failed one.
                _isConnected = false;
                // Raises StatusChanged only when State was not already Fault.
                ReportState(DoorPhysicalState.Fault);
                LogException(ex);
            }
        }
        #endregion

        #region LOAD VERSION
        /// <summary>
        /// A failed read is logged and Init goes on, and _currentVersion keeps its previous value.
        /// </summary>
        private void LoadVersion()
        {
            var systemInfo = _client.Get<HIPSystemInfo>("/api/system/info?sid={0}", _sid);
            if (systemInfo?.Success != true)
            {
                logger.Error($"Fail to load device FW version for {_name} ({_id}) {systemInfo?.Error}");
                LogError($"Fail to load device FW version for {_name} ({_id})");
                return;
            }

            // The return value of TryParse is ignored, so _currentVersion takes the out value even
            // when parsing fails.
            HipVersion.TryParse(systemInfo?.Result?.SwVersion, out var currentVersion);
            this._currentVersion = currentVersion;
            // A mismatch only logs an error; commands are still sent, and FailResult picks a
            // different message when the version differs.
            if (!IsCorrectVersion)
            {
                LogError($"Device {_name} ({_id}) has different version then expected, please refresh configuration of Doorline Access Control plugin (detected version: {_currentVersion}, expected version: {_features.Version})");
            }
        }
        #endregion

        #region LOAD AP CONFIGURATION
        /// <summary>
        /// Only the legacy switch API has per-AP enablement; on other devices ApEnabled keeps its
        /// values.
        /// </summary>
        private void LoadApConfiguration()
        {
            if (!_features.LegacySwitchApi)
            {
                return;
            }
            var apConfig = _client.Get<HIPApConfig>("/api/accesspoint/config?sid={0}", _sid);
            // A failed call or an empty AP list leaves ApEnabled unchanged.
            if (apConfig?.Success != true || apConfig?.Result.AccessPoints.Count == 0)
            {
                logger.Error($"Fail to load AP configuration for {_name} ({_id}) {apConfig?.Error}");
                LogError($"Fail to load AP configuration for {_name} ({_id})");
                return;
            }

            foreach (var accessPoint in apConfig.Result.AccessPoints)
            {
                // Only AP ids 0 and 1 have slots; any other id is skipped.
                if (accessPoint.Id < 2)
                {
                    ApEnabled[accessPoint.Id] = accessPoint.Enabled;
                }
            }

            logger.Debug($"AP config for {_name} ({_id}): ap0: {ApEnabled[0]}, ap1: {ApEnabled[1]}");
        }
        #endregion

        #region LOAD SWITCH CONFIGURATION
        /// <summary>
        /// Accepts only a reply with exactly one door; anything else, including zero or two doors,
        /// marks the sensor Unavailable and keeps the previous _lockSwitch.
        /// </summary>
        private void LoadDoorConfiguration()
        {
            var doorConfig = _client.Get<HIPDoorConfig>("/api/door/config?sid={0}", _sid);
            if (doorConfig?.Success != true || doorConfig?.Result?.Doors?.Count != 1)
            {
                logger.Error($"Fail to load door configuration for {_name} ({_id}) {doorConfig?.Error}");
                LogError($"Fail to load door configuration for {_name} ({_id})");
                DoorSensor = DoorSensorState.Unavailable;
                return;
            }

            var door = doorConfig.Result.Doors.First();

            _lockSwitch = door.Lock.Switch;

            // Without an input port the sensor is Unavailable, and the icon and state-id code then
            // show a door without a sensor instead of Unknown.
            if (!string.IsNullOrEmpty(door.Sensor?.InputPort))
            {
                _doorSensorPort = door.Sensor.InputPort;
                _doorSensorInverted = door.Sensor.Inverted;
                DoorSensor = DoorSensorState.Available;
            }
            else
            {
                DoorSensor = DoorSensorState.Unavailable;
            }

            logger.Debug($"Door config for {_name} ({_id}): switch: {_lockSwitch}, sensor: {_doorSensorPort}, sensor inverted: {_doorSensorInverted}");
        }
        #endregion

        #region LOAD DOOR STATUS
        private void LoadDoorStatus()
        {
            // Without a sensor port State stays at the Unknown set by ResetStatus.
            if (_doorSensorPort == null) return;
            //sensor state
            var doorSensorState = _client.Get<HIPGetIoStatus>("/api/io/status?port={0}&sid={1}", _doorSensorPort, _sid);
            // Requires exactly one port in the reply for the requested input.
            if (doorSensorState?.Result?.Ports?.Count != 1)
            {
                var errorInfo = $"Fail to load door sensor for {_name} ({_id})";
                logger.Error($"{errorInfo} {doorSensorState?.Error}");
                // An invalid-session error on this call marks the sensor Unlicensed, and the icon
                // code shows that case with its own fallback.
                if (doorSensorState?.Error?.Code == HIPErrorCode.HTTP_API_ERROR_INVALID_SID)
                {
                    errorInfo += ", device probably does not have Enhanced Integration license";
                    DoorSensor = DoorSensorState.Unlicensed;
                }
                LogError(errorInfo);
                return;
            }

            // Example: input state true with inverted true gives false, so the door is Closed;
            // true with inverted false gives Open.
            var sensorTriggered = doorSensorState.Result.Ports.Single().State ^ _doorSensorInverted;

            State = sensorTriggered ? DoorPhysicalState.Open : DoorPhysicalState.Closed;
        }
        #endregion

        #region LOAD SWITCH STATUS
        /// <summary>
        /// Reads every switch and picks the lock switch; its Locked and Held flags are optional and
        /// are applied only when the device reports them.
        /// </summary>
        void LoadSwitchStatus()
        {

            var res = _client.Get<HIPGetSwitchStatus>("/api/switch/status?sid={0}", _sid);
            // A missing switch list is logged as an error; the license hint is added only for
            // legacy devices that replied with an invalid-session code.
            if (res?.Result?.Switches == null)
            {
                var errorInfo = $"Fail to load door status for {_name} ({_id})";
                logger.Error($"{errorInfo} {res?.Error}");
                if (_features.LegacySwitchApi && res != null)
                {
                    if (res.Error?.Code == HIPErrorCode.HTTP_API_ERROR_INVALID_SID)
                    {
                        errorInfo += ", device probably does not have Enhanced Integration license";
                    }
                }
                LogError(errorInfo);
                return;
            }
            // When the configured switch number is not in the list, every switch-derived state
            // keeps its current value.
            var lockSwitch = res.Result.Switches?.FirstOrDefault(x => x.Id == _lockSwitch);
            if (lockSwitch == null)
            {
                logger.Debug($"Unable to load switch state for {_id}, switch no. {_lockSwitch} not found");
                return;
            }
            SwitchState = lockSwitch.Active ? DoorSwitchState.Active : DoorSwitchState.Inactive;

            if (lockSwitch.Locked != null)
            {
                // Goes through the LockdownState setter, so both AP slots get the same value.
                LockdownState = lockSwitch.Locked.Value ? DoorLockdownState.On : DoorLockdownState.Off;
            }

            if (lockSwitch.Held != null)
            {
                HoldState = lockSwitch.Held.Value ? DoorHoldState.On : DoorHoldState.Off;
            }
        }
        #endregion

        #region LOAD LOCKDOWN STATUS
        /// <summary>
        /// Legacy devices only; reads lockdown for each AP separately.
        /// </summary>
        private void LoadLockdownStatus()
        {
            if (!_features.LegacySwitchApi) return;

            var res = _client.Get<HIPGetApStatus>("/api/accesspoint/status?sid={0}", _sid);
            // Accepts only a successful reply with exactly two APs, read in list order as slot 0
            // and slot 1.
            if (!res.Success || res.Result?.AccessPoints == null || res.Result.AccessPoints.Count != 2)
            {
                // A device that reports this call as not supported is left without an error log,
                // and the lockdown values stay as they are.
                if (res?.Error?.Code == HIPErrorCode.HTTP_API_ERROR_NOT_SUPPORTED)
                {
                    return;
                }
                logger.Error($"Unable to load AP status (error {res?.Error})");
                LogError($"Unable to load lockdown status of unit {_name} ({_id})");
                return;
            }

            LockdownStateAp[0] = res.Result.AccessPoints[0].Locked ? DoorLockdownState.On : DoorLockdownState.Off;
            LockdownStateAp[1] = res.Result.AccessPoints[1].Locked ? DoorLockdownState.On : DoorLockdownState.Off;
        }
        #endregion

        #region LOAD SWITCH BLOCKED STATUS
        /// <summary>
        /// A null or error result leaves SwitchBlockedState unchanged.
        /// </summary>
        private void LoadSwitchBlockedStatus()
        {
            var res = GetDbSingle("State.Switches.Blocked");
            if (res == null || res.IsError)
            {
                logger.Debug($"Unable to load Switches Blocked Status ({res?.Status ?? "-"})");
                return;
            }
            // Only the exact text "1" means blocked; any other value, such as "0" or "true", gives
            // Inactive.
            SwitchBlockedState = res.Value == "1" ? DoorSwitchBlockedState.Active : DoorSwitchBlockedState.Inactive;
        }

        /// <summary>
        /// Returns the first result, or null when the device returns an empty list.
        /// </summary>
        private HIPDbValue GetDbSingle(string path)
        {
            return GetDb(path).FirstOrDefault();
        }
        #endregion

        #region SUBSRIBE TO EVENTS
        /// <summary>
        /// An empty intersection throws, so Init fails and the door goes to Fault instead of
        /// polling with no subscription.
        /// </summary>
        private void SubscribeEvents()
        {
            // Names are compared as exact strings, so only enum members whose names match the
            // device's event names are subscribed, each once.
            var eventsToSubscribe = _supportedEvents.Intersect(RequiredEvents()).ToList();
            if (eventsToSubscribe.Count == 0)
            {
                throw new Exception("No events are supported.");
            }
            var subscribeRequest = _client.Get<HIPGetLogSubscribe>("/api/log/subscribe?filter={0}&include=new&duration=60&sid={1}", string.Join(",", eventsToSubscribe), _sid);
            // The id is stored for the pull loop; events are fetched only through this
            // subscription.
            _subscribeId = subscribeRequest.Result.Id;
        }

        /// <summary>
        /// Every member name of HIPLogEventType, so adding an enum member adds it to the
        /// subscription filter.
        /// </summary>
        private static IEnumerable<string> RequiredEvents()
        {
            return Enum.GetValues(typeof(HIPLogEventType)).OfType<HIPLogEventType>().Select(x => x.ToString());
        }

        private void LoadSupportedEvents()
        {
            // On failure the error is logged and _supportedEvents keeps its previous value.
            var logCaps = _client.Get<HIPGetLogCaps>("/api/log/caps?sid={0}", _sid);
            if (logCaps?.Result == null)
            {
                logger.Error("Fail to load supported events from " + _id);
                return;
            }
            _supportedEvents = logCaps.Result.Events;
        }
        #endregion

        #region GET DB
        /// <summary>
        /// Sends all paths in one POST as a list of get requests, with the session id in the URL,
        /// and returns the device's list of values.
        /// </summary>
        private IEnumerable<HIPDbValue> GetDb(params string[] paths)
        {
            logger.TraceCall("Paths: " + string.Join(", ", paths));
            var getDb = paths.Select(x => new HIPDbGet() { Path = x });
            return _client.Post<List<HIPDbValue>>($"/ajax?sid={_sid}", getDb);
        }
        #endregion


        #region PROCESS EVENTS
        /// <summary>
        /// Runs once per timer firing; it re-arms the timer on success or on a processing error,
        /// and reconnects otherwise.
        /// </summary>
        private void _eventTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Dispose may have been called while this callback was already queued.
            if (_disposing)
                return;

            // Clears the session so that Init logs in again, then rebuilds the client,
            // subscription, state and timer.
            void ReInit()
            {
                // A pull answered after Dispose must not connect the client again.
                if (_disposing)
                    return;
                _isConnected = false;
                Init();
            }

            try
            {
                // Fetches the events collected for this subscription id since the previous pull.
                var res = _client.Get<HIPGetLogPull>("/api/log/pull?id={0}&sid={1}", _subscribeId, _sid);
                if (res.Success)
                {
                    // Events are processed in order; an exception from any of them goes to the
                    // catch below, so the rest of that batch is dropped and the client
                    // re-initialises.
                    res.Result?.Events?.ForEach(ProcessEvent);
                    _eventTimer.Enabled = true;
                }
                else
                {
                    // A processing error keeps the session and simply tries again after the next
                    // interval.
                    if (res.Error?.Code == HIPErrorCode.HTTP_API_ERROR_PROCESSING)
                    {
                        _eventTimer.Enabled = true;
                    }
                    else
                    {
                        // Any other error is treated as a lost session.
                        LogError("Communication session with device lost. Trying to reconnect.");
                        ReInit();
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                ReInit();
            }
        }

        /// <summary>
        /// Maps one device log event to state changes and EventOccurred or StatusChanged
        /// notifications according to its type; it is internal, so it can be called without the
        /// pull loop.
        /// </summary>
        internal void ProcessEvent(NHIPGetLogPull.Event ev)
        {
            logger.Trace($"ProcessEvent on device {_name} ({_id}): {ev.Type} ");
            // The event's params are read as a JSON object and converted to the parameter class
            // for that event type.
            var tokenObj = (JObject)ev.Params;
            switch (ev.Type)
            {
                case (HIPLogEventType.CodeEntered):
                    var paramsCodeEntered = tokenObj.ToObject<ParamsCodeEntered>();
                    // Only a rejected credential raises an event here; a valid one raises nothing,
                    // because access granted comes from UserAuthenticated.
                    if (!paramsCodeEntered.Valid)
                    {
                        EventOccurred?.Invoke(HIPInternalEvent.AccessDenied, this, paramsCodeEntered);
                    }
                    break;
                case (HIPLogEventType.CardEntered):
                    var paramsCardEntered = tokenObj.ToObject<ParamsCardEntered>();
                    if (!paramsCardEntered.Valid)
                    {
                        EventOccurred?.Invoke(HIPInternalEvent.AccessDenied, this, paramsCardEntered);
                    }
                    break;
                case (HIPLogEventType.FingerEntered):
                    var paramsFingerEntered = tokenObj.ToObject<ParamsFingerEntered>();
                    if (!paramsFingerEntered.Valid)
                    {
                        EventOccurred?.Invoke(HIPInternalEvent.AccessDenied, this, paramsFingerEntered);
                    }
                    break;
                case (HIPLogEventType.MobKeyEntered):
                    var paramsMobKeyEntered = tokenObj.ToObject<ParamsMobKeyEntered>();
                    if (!paramsMobKeyEntered.Valid)
                    {
                        EventOccurred?.Invoke(HIPInternalEvent.AccessDenied, this, paramsMobKeyEntered);
                    }
                    break;
                case (HIPLogEventType.LicensePlateRecognized):
                    var paramsLicensePlateRecognized = tokenObj.ToObject<ParamsLicensePlateRecognized>();
                    // A plate with a Uuid is kept so that a UserAuthenticated or UserRejected
                    // event from the same session within 60 s can carry it.
                    if (!string.IsNullOrEmpty(paramsLicensePlateRecognized.Uuid))
                    {
                        // add to the queue to include licence plate to the following UserAthenticated event
                        _lastLicensePlate = paramsLicensePlateRecognized;
                        _lastLicensePlateTime = DateTime.Now;
                    }
                    // Example: Valid false with an empty Uuid gives AccessDenied; Valid false with
                    // a Uuid set gives no event, only the stored plate.
                    if (!paramsLicensePlateRecognized.Valid && string.IsNullOrEmpty(paramsLicensePlateRecognized.Uuid)) // event has a Valid flag and it is set to false and the event has NO UUID (uuid is used in internal coordination between events, the event is actually valid if uuid is set!)
                    {
                        EventOccurred?.Invoke(HIPInternalEvent.AccessDenied, this, paramsLicensePlateRecognized);
                    }
                    break;
                case (HIPLogEventType.UserAuthenticated):
                    var paramsUserAuthenticated = tokenObj.ToObject<ParamsUserAuthenticated>();
                    FillLicensePlate(paramsUserAuthenticated);
                    EventOccurred?.Invoke(HIPInternalEvent.AccessGranted, this, paramsUserAuthenticated);
                    break;
                case (HIPLogEventType.UserRejected):
                    var paramsUserRejected = tokenObj.ToObject<ParamsUserRejected>();
                    // The rejected-user params are passed where ParamsUserAuthenticated is
                    // expected, so both events can take the stored plate.
                    FillLicensePlate(paramsUserRejected);
                    EventOccurred?.Invoke(HIPInternalEvent.AccessDenied, this, paramsUserRejected);
                    break;
                case (HIPLogEventType.DoorOpenTooLong):
                    var paramsDoorOpenTooLong = tokenObj.ToObject<ParamsDoorOpenTooLong>();
                    // True raises the alarm; false clears it, and clearing any alarm kind sets
                    // AlarmState back to Normal.
                    if (paramsDoorOpenTooLong.State)
                    {
                        AlarmState = DoorAlarmState.DoorOpenTooLong;
                        EventOccurred?.Invoke(HIPInternalEvent.DoorOpenTooLong, this, null);
                    }
                    else
                    {
                        AlarmState = DoorAlarmState.Normal;
                        EventOccurred?.Invoke(HIPInternalEvent.DoorNormal, this, null);
                    }
                    StatusChanged?.Invoke(this);
                    break;
                case (HIPLogEventType.UnauthorizedDoorOpen):
                    var paramsUnauthorizedDoorOpen = tokenObj.ToObject<ParamsUnauthorizedDoorOpen>();
                    if (paramsUnauthorizedDoorOpen.State)
                    {
                        AlarmState = DoorAlarmState.DoorForcedOpen;
                        EventOccurred?.Invoke(HIPInternalEvent.DoorForcedOpen, this, null);
                    }
                    else
                    {
                        AlarmState = DoorAlarmState.Normal;
                        EventOccurred?.Invoke(HIPInternalEvent.DoorNormal, this, null);
                    }
                    StatusChanged?.Invoke(this);
                    break;
                case (HIPLogEventType.TamperSwitchActivated):
                    var paramsTamperSwitchActivated = tokenObj.ToObject<ParamsTamperSwitchActivated>();
                    if (paramsTamperSwitchActivated.State)
                    {
                        AlarmState = DoorAlarmState.TamperSwitchActivated;
                        EventOccurred?.Invoke(HIPInternalEvent.TamperSwitchActivated, this, null);
                    }
                    else
                    {
                        AlarmState = DoorAlarmState.Normal;
                        EventOccurred?.Invoke(HIPInternalEvent.DoorNormal, this, null);
                    }
                    StatusChanged?.Invoke(this);
                    break;
                case (HIPLogEventType.DoorStateChanged):
                    var paramsDoorStateChanged = tokenObj.ToObject<ParamsDoorStateChanged>();
                    // Any text other than "opened" is treated as closed.
                    if (paramsDoorStateChanged.State == "opened")
                    {
                        State = DoorPhysicalState.Open;
                        EventOccurred?.Invoke(HIPInternalEvent.DoorOpen, this, null);
                    }
                    else
                    {
                        State = DoorPhysicalState.Closed;
                        EventOccurred?.Invoke(HIPInternalEvent.DoorClose, this, null);
                    }
                    StatusChanged?.Invoke(this);
                    break;
                case (HIPLogEventType.ApLockStateChanged):
                    var paramsApLockStateChanged = tokenObj.ToObject<ParamsApLockStateChanged>();
                    // The combined value is taken before the update so that StatusChanged fires
                    // only when the door-level lockdown changes.
                    var previousLockdown = LockdownState;
                    // Example: both APs enabled, slots {On, Off}, then AP 1 reports locked: the
                    // combined value goes from Off to On and StatusChanged fires.
                    LockdownStateAp[paramsApLockStateChanged.Ap] = paramsApLockStateChanged.State ? DoorLockdownState.On : DoorLockdownState.Off;
                    if (LockdownState != previousLockdown) StatusChanged?.Invoke(this);
                    break;
                case (HIPLogEventType.SwitchStateChanged):
                    var paramsSwitchStateChanged = tokenObj.ToObject<ParamsSwitchStateChanged>();
                    // Events for other switches are ignored.
                    if (paramsSwitchStateChanged.Switch == _lockSwitch)
                    {
                        SwitchState = paramsSwitchStateChanged.State ? DoorSwitchState.Active : DoorSwitchState.Inactive;
                        StatusChanged?.Invoke(this);
                    }
                    break;
                case (HIPLogEventType.SwitchOperationChanged):
                    var paramsSwitchOperationChanged = tokenObj.ToObject<ParamsSwitchOperationChanged>();
                    if (paramsSwitchOperationChanged.Switch == _lockSwitch)
                    {
                        if (paramsSwitchOperationChanged.Locked != null)
                        {
                            LockdownState = paramsSwitchOperationChanged.Locked.Value ? DoorLockdownState.On : DoorLockdownState.Off;
                        }
                        if (paramsSwitchOperationChanged.Held != null)
                        {
                            HoldState = paramsSwitchOperationChanged.Held.Value ? DoorHoldState.On : DoorHoldState.Off;
                        }
                        StatusChanged?.Invoke(this);
                    }
                    break;
                case (HIPLogEventType.SwitchesBlocked):
                    var paramsSwitchesBlocked = tokenObj.ToObject<ParamsSwitchesBlocked>();
                    // Unlike the switch events, this applies no switch filter and always notifies.
                    SwitchBlockedState = paramsSwitchesBlocked.State ? DoorSwitchBlockedState.Active : DoorSwitchBlockedState.Inactive;
                    StatusChanged?.Invoke(this);
                    break;
                default:
                    logger.Debug($"ProcessEvent: unsupported event {ev.Type} on device {_name} ({_id})");
                    break;
            }
        }

        /// <summary>
        /// Copies the stored plate when the session matches and fewer than 60 seconds have passed
        /// since it was recorded.
        /// </summary>
        private void FillLicensePlate(ParamsUserAuthenticated p)
        {
            // Example: a plate recorded 45 s before a matching user event is copied, but at 65 s
            // it is not; with no plate stored, a null session still fails the time test because
            // the recording time is DateTime.MinValue.
            if (p.Session == _lastLicensePlate?.Session && DateTime.Now - _lastLicensePlateTime < LicensePlateValidSessionInterval)
            {
                p.LicensePlate = _lastLicensePlate?.LicensePlate;
            }
        }

        #endregion

        /// <summary>
        /// Leaves switch, lockdown, hold, blocked and sensor state untouched.
        /// </summary>
        internal void ResetStatus()
        {
            State = DoorPhysicalState.Unknown;
            AlarmState = DoorAlarmState.Normal;
        }

        /// <summary>
        /// Raises StatusChanged only when the state actually changes.
        /// </summary>
        private void ReportState(DoorPhysicalState state)
        {
            if (State == state) return;
            State = state;
            StatusChanged?.Invoke(this);
        }

        /// <summary>
        /// Chooses the icon from the physical state and adds a locked or unlocked version where a
        /// lock state applies.
        /// </summary>
        private string GetDoorStateIconKey()
        {
            string LockUnlockIcon(string normal, string lockIcon, string unlockIcon)
            {
                // Locking outranks unlocking: lockdown or blocked switches show the locked icon
                // even while the switch is active or held.
                if (LockdownState== DoorLockdownState.On || SwitchBlockedState == DoorSwitchBlockedState.Active)
                {
                    return lockIcon;
                }
                if (SwitchState == DoorSwitchState.Active || HoldState == DoorHoldState.On)
                {
                    return unlockIcon;
                }
                return normal;
            }

            switch (State)
            {
                case DoorPhysicalState.Open:
                    return LockUnlockIcon(ACBuiltInIconKeys.DoorOpen, ACBuiltInIconKeys.DoorOpenLocked,
                        ACBuiltInIconKeys.DoorOpenUnlocked);
                case DoorPhysicalState.Closed:
                    return LockUnlockIcon(ACBuiltInIconKeys.DoorClosed, ACBuiltInIconKeys.DoorClosedLocked,
                        ACBuiltInIconKeys.DoorClosedUnlocked);
                case DoorPhysicalState.Fault:
                    return ACBuiltInIconKeys.DoorError;
                // Unknown state uses the sensor state: a door without a sensor still gets lock
                // icons, while a sensor that is Available or Unknown falls through to the plain
                // unknown icon.
                case DoorPhysicalState.Unknown:
                    switch (DoorSensor)
                    {
                        case DoorSensorState.Unavailable:
                            return LockUnlockIcon("DoorClosedWithoutSensor", ACBuiltInIconKeys.DoorClosedLocked,
                                ACBuiltInIconKeys.DoorClosedUnlocked);
                        case DoorSensorState.Unlicensed:
                            return LockUnlockIcon(ACBuiltInIconKeys.DoorUnknown, ACBuiltInIconKeys.DoorClosedLocked,
                                ACBuiltInIconKeys.DoorClosedUnlocked);
                    }
                    return ACBuiltInIconKeys.DoorUnknown;
                default:
                    return ACBuiltInIconKeys.DoorUnknown;
            }
        }
        /// <summary>
        /// Maps the physical state to the first state id shown in Status.
        /// </summary>
        private string GetDoorPhysicalState(DoorPhysicalState state)
        {
            switch (state)
            {
                case DoorPhysicalState.Open:
                    return "DoorOpen";
                case DoorPhysicalState.Closed:
                    return "DoorClosed";
                case DoorPhysicalState.Fault:
                    return "DoorFault";
                case DoorPhysicalState.Unknown:
                    // A door without a sensor cannot report open or closed, so Unknown is shown as
                    // "DoorOk" for it.
                    if (DoorSensor != DoorSensorState.Unavailable) return "DoorUnknown";
                    return "DoorOk";
                default:
                    return "DoorUnknown";
            }
        }
        /// <summary>
        /// Normal returns an empty string, and Status calls this only for alarms other than Normal.
        /// </summary>
        private string GetDoorAlarmState(DoorAlarmState state)
        {
            switch (state)
            {
                case DoorAlarmState.DoorForcedOpen:
                    return "DoorForcedOpen";
                case DoorAlarmState.DoorOpenTooLong:
                    return "DoorOpenTooLong";
                case DoorAlarmState.TamperSwitchActivated:
                    return "TamperSwitchActivated";
                default:
                    return string.Empty;
            }
        }

        #region COMMANDS
        /// <summary>
        /// The device answers each command; the result carries the failure text shown to the
        /// operator.
        /// </summary>
        internal ACCommandResult CommandTriggerDoor()
        {
            if (_client == null)
                return new ACCommandResult(false, "Unit is not ready");

            return CallSwitchControl(HIPSwitchControlAction.Trigger);
        }
        internal ACCommandResult CommandLockdown()
        {
            if (_client == null)
                return new ACCommandResult(false, "Unit is not ready");

            return ChangeLockdown(true);
        }
        /// <summary>
        /// The feature check comes before the readiness check, so an unsupported device gets that
        /// message even before Init.
        /// </summary>
        internal ACCommandResult CommandHold()
        {
            if (!_features.DoorHold)
                return new ACCommandResult(false, "Unit does not support " + StringResources.Command_Hold);

            if (_client == null)
                return new ACCommandResult(false, "Unit is not ready");

            return CallSwitchControl(HIPSwitchControlAction.Hold);
        }
        /// <summary>
        /// Releases lockdown and hold where the features allow, attempting both even when the first
        /// fails.
        /// </summary>
        internal ACCommandResult CommandNormalOperation()
        {
            if (_client == null)
                return new ACCommandResult(false, "Unit is not ready");

            ACCommandResult lockdownReleaseResult = null;
            ACCommandResult unholdResult = null;
            if (_features.DoorLockdown)
            {
                lockdownReleaseResult = ChangeLockdown(false);
            }
            if (_features.DoorHold)
            {
                unholdResult = CallSwitchControl(HIPSwitchControlAction.Release);
            }
            // With both results, a failed lockdown release is returned; otherwise the unhold
            // result is. When neither feature is present, both stay null and null is returned.
            if (lockdownReleaseResult != null && unholdResult != null)
            {
                if (lockdownReleaseResult.Executed)
                {
                    return unholdResult;
                }
                else
                {
                    return lockdownReleaseResult;
                }
            }

            // if just one is not null
            return lockdownReleaseResult ?? unholdResult;
        }

        /// <summary>
        /// Legacy devices lock each AP separately; newer ones lock through the door's switch.
        /// </summary>
        private ACCommandResult ChangeLockdown(bool lockdown)
        {
            if (_features.LegacySwitchApi)
            {
                var act = lockdown ? "lock" : "unlock";
                var res1 = CallLockdownLegacy(ap: 0, action: act);
                var res2 = CallLockdownLegacy(ap: 1, action: act);
                // Both APs are always attempted; the first failure is returned, else the second
                // result.
                return res1.Executed ? res2 : res1;
            }
            else
            {
                return CallSwitchControl(lockdown ? HIPSwitchControlAction.Lock : HIPSwitchControlAction.Unlock);
            }
        }

        /// <summary>
        /// Sends lock or unlock for one AP id and returns a failure text on error.
        /// </summary>
        private ACCommandResult CallLockdownLegacy(int ap, string action)
        {
            var resp = _client.Get<HIPGetSwitchControl>("/api/accesspoint/lock?id={0}&action={1}&sid={2}", ap, action, _sid);
            if (resp.Success)
            {
                return new ACCommandResult(true);
            }
            LogError($"Fail to call command Lockdown (action: {action}, ap: {ap}) on unit {_id}, HIP return error: {resp?.Error?.Code} {resp?.Error?.Description}");
            return FailResult(action);
        }

        private ACCommandResult CallSwitchControl(HIPSwitchControlAction action)
        {
            // The action name is the enum member in lower case, for example Trigger becomes
            // "trigger".
            var resp = _client.Get<HIPGetSwitchControl>("/api/switch/ctrl?switch={0}&action={1}&sid={2}", _lockSwitch, action.ToString().ToLower(), _sid);
            if (resp.Success)
            {
                return new ACCommandResult(true);
            }
            LogError($"Fail to call switch control (action: {action}, switch: {_lockSwitch}) on unit {_id}, HIP return error: {resp?.Error?.Code} {resp?.Error?.Description}");
            // A processing error means the device refused the action in its current state, so the
            // message includes the current SwitchState.
            if(resp.Error?.Code == HIPErrorCode.HTTP_API_ERROR_PROCESSING)
            {
                return new ACCommandResult(false, string.Format(StringResources.Command_Error_State, _name, SwitchState));
            }
            return FailResult(action.ToString().ToLower());
        }

        /// <summary>
        /// Chooses the failure text, using the version-mismatch wording when the firmware differs
        /// from the expected version.
        /// </summary>
        private ACCommandResult FailResult(string action)
        {
            if (!IsCorrectVersion)
            {
                return new ACCommandResult(false, string.Format(StringResources.Command_Error_FailWithMismatchVersion, action, _name));
            }
            return new ACCommandResult(false, string.Format(StringResources.Command_Error_Fail, action, _name));
        }
        #endregion

        #region UNIT IMPLEMENTATION

        /// <summary>
        /// These properties are backed by the fields set from the unit's properties in the
        /// constructor.
        /// </summary>
        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }
        public string IpAddress
        {
            get { return _ipAddress;}
            private set { _ipAddress = value; }
        }
        public ushort Port
        {
            get { return _port; }
            set { _port = value; }
        }
        public string ProductName
        {
            get { return _productName;}
            set { _productName = value; }
        }
        public string SerialNumber
        {
            get { return _serialNumber;}
            set { _serialNumber = value; }
        }
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Login
        {
            get { return _login; }
            set { _login = value; }
        }
        public string Password
        {
            get { return _password;}
            set { _password = value; }
        }
        public string SoftwareVersion
        {
            get { return _softwareVersion;}
            set { _softwareVersion = value; }
        }
        /// <summary>
        /// Builds the state-id list fresh on every read from the current fields.
        /// </summary>
        public ACState Status
        {
            get
            {
                // The physical state id always comes first; alarm, lockdown, hold, unlock and
                // blocked ids follow when they apply.
                List<string> stateIds = new List<string> { GetDoorPhysicalState(State) };
                if (AlarmState != DoorAlarmState.Normal)
                {
                    stateIds.Add(GetDoorAlarmState(AlarmState));
                }
                if (LockdownState == DoorLockdownState.On)
                {
                    stateIds.Add("DoorLockdown");
                }
                // Hold is hidden while lockdown is on. Example: Closed, lockdown On, hold On and
                // switch Active give "DoorClosed", "DoorLockdown", "DoorUnlock" and the
                // closed-locked icon.
                if (HoldState == DoorHoldState.On &&  LockdownState != DoorLockdownState.On)
                {
                    stateIds.Add("DoorHold");
                }
                if (SwitchState == DoorSwitchState.Active)
                {
                    stateIds.Add("DoorUnlock");
                }
                if (SwitchBlockedState == DoorSwitchBlockedState.Active)
                {
                    stateIds.Add("DoorBlocked");
                }

                return new ACState(Id, stateIds, GetDoorStateIconKey());
            }
        }
        #endregion

        #region MANAGMENT
        /// <summary>
        /// Backed by _connected, which is separate from the _isConnected flag that Connect uses.
        /// </summary>
        public bool Connected
        {
            get { return _connected; }
            set { _connected = value; }
        }

        internal bool IsCorrectVersion
        {
            // Compares the device's firmware version with the version the features were built for.
            get { return _currentVersion == _features.Version; }
        }
        #endregion
        #region LOGGING
        // milestone logger
        private void LogException(Exception ex)
        {
            // These helpers write to the platform log under the source name "HIPClient", apart
            // from the class's own logger.
            MilestoneLogger.LogException("HIPClient", ex);
        }
        private void LogInfo(string message)
        {
            MilestoneLogger.LogInfo("HIPClient", message);
        }
        private void LogError(string message)
        {
            MilestoneLogger.LogError("HIPClient", message);
        }
        #endregion
        #region IDISPOSABLE
        /// <summary>
        /// Backing fields for the unit properties; they are filled from the unit in the constructor
        /// and by the setters.
        /// </summary>
        private string _id;
        private string _ipAddress;
        private ushort _port;
        private string _productName;
        private string _serialNumber;
        private string _name;
        private string _login;
        private string _password;
        private string _softwareVersion;
        private bool _connected;

        /// <summary>
        /// Stops the pull loop through _disposing and the timer, and stops the fault-check timer; a
        /// later Init clears _disposing and polls again.
        /// </summary>
        public void Dispose()
        {
            _disposing = true;
            _eventTimer?.Stop();
            _eventTimer?.Dispose();
            _checkStatusTimer?.Stop();
            _checkStatusTimer?.Dispose();
        }
        #endregion

        /// <summary>
        /// Only one alarm is held at a time; the last alarm event sets it.
        /// </summary>
        internal enum DoorAlarmState
        {
            Normal = 0,
            DoorForcedOpen = 1,
            DoorOpenTooLong = 2,
            TamperSwitchActivated = 3
        }

        internal enum DoorHoldState
        {
            Unknown = 0,
            Off,
            On
        }

        /// <summary>
        /// Used both for each AP slot and for the combined value from LockdownState.
        /// </summary>
        internal enum DoorLockdownState
        {
            Unknown = 0,
            Off,
            On
        }

        internal enum DoorPhysicalState
        {
            Unknown = 0,
            Open,
            Closed,
            Fault
        }

        /// <summary>
        /// Unavailable means no sensor is configured or the configuration could not be read;
        /// Unlicensed is set when the sensor read returns an invalid-session error.
        /// </summary>
        internal enum DoorSensorState
        {
            Unknown = 0,
            Unavailable,
            Available,
            Unlicensed
        }

        internal enum DoorSwitchBlockedState
        {
            Unknown = 0,
            Inactive,
            Active
        }

        internal enum DoorSwitchState
        {
            Unknown = 0,
            Inactive,
            Active
        }
    }
}
