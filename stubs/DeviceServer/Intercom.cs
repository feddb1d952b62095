// Stand-in for one door intercom: its HTTP API sessions, event log subscriptions, lock switch,
// door sensor, switch blocking and, on firmware up to 2.31, its two access points.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

class Intercom
{
    const int ErrorNotSupported = 1, ErrorInvalidSid = 9, ErrorInvalidParameter = 12, ErrorProcessing = 14;
    /// <summary>
    /// A trigger holds the switch active for this fixed time here; a device takes the time from its
    /// switch settings.
    /// </summary>
    static readonly TimeSpan TriggerTime = TimeSpan.FromSeconds(3);

    /// <summary>What the intercom can log: the events of a door intercom and a few others.</summary>
    static readonly string[] EventNames =
    {
        "CodeEntered", "CardEntered", "FingerEntered", "MobKeyEntered", "LicensePlateRecognized", "UserAuthenticated",
        "UserRejected", "DoorOpenTooLong", "UnauthorizedDoorOpen", "TamperSwitchActivated", "DoorStateChanged",
        "ApLockStateChanged", "SwitchStateChanged", "SwitchOperationChanged", "SwitchesBlocked", "KeyPressed", "CallStateChanged"
    };

    readonly object _lock = new();
    readonly DateTime _started = DateTime.UtcNow;
    readonly string _login, _password;
    readonly bool _legacy, _hasSensor;
    readonly HashSet<string> _sids = new();
    readonly Dictionary<ulong, Subscription> _subscriptions = new();
    ulong _lastSubscription;
    int _lastEvent;
    bool _doorOpen, _active, _locked, _held, _blocked;
    readonly bool[] _apLocked = new bool[2];

    public Intercom(JsonObject device)
    {
        Name = (string)device["Name"];
        Port = (int)device["Port"];
        _login = (string)device["Login"];
        _password = Encoding.UTF8.GetString(Convert.FromBase64String((string)device["Password"]));
        Firmware = (string)(device["Firmware"] ?? device["SoftwareVersion"]);
        var parts = Firmware.Split('.').Select(int.Parse).ToArray();
        _legacy = parts[0] < 2 || parts[0] == 2 && parts[1] <= 31;
        _hasSensor = device["Sensor"]?.GetValue<bool>() == true;
    }

    public string Name { get; }
    public int Port { get; }
    /// <summary>What the intercom reports; "Firmware" in the site file when it differs from what the server lists.</summary>
    public string Firmware { get; }

    public JsonArray Ajax(JsonArray commands, string sid)
    {
        // Only system.login and a db.get of the switch-blocking value are answered; any other
        // command gets a bare error status, where a device's web interface takes many more.
        lock (_lock)
            return new JsonArray(commands.Select(command => (JsonNode)((string)command["command"] switch
            {
                "system.login" when (string)command["user"] == _login && (string)command["password"] == _password => Login(),
                "db.get" when _sids.Contains(sid) && (string)command["path"] == "State.Switches.Blocked" =>
                    new JsonObject { ["status"] = "ok", ["value"] = _blocked ? "1" : "0", ["isDefault"] = false },
                _ => new JsonObject { ["status"] = "error" }
            })).ToArray());
    }

    JsonObject Login()
    {
        var sid = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        // Session ids are kept until the process ends, so unlike a device's sessions they never
        // lapse; an invalid-sid error comes only for an id this process never issued.
        _sids.Add(sid);
        return new JsonObject { ["status"] = "ok", ["sid"] = sid };
    }

    public JsonObject Get(string path, IQueryCollection query)
    {
        lock (_lock)
        {
            if (!_sids.Contains(query["sid"]))
                return Error(ErrorInvalidSid, "invalid session id");
            switch (path)
            {
                case "system/info":
                    return Ok(new JsonObject { ["swVersion"] = Firmware });
                case "log/caps":
                    return Ok(new JsonObject { ["events"] = new JsonArray(EventNames.Select(n => (JsonNode)n).ToArray()) });
                case "log/subscribe":
                    var filter = query["filter"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
                    var duration = int.TryParse(query["duration"], out var seconds) ? seconds : 90;
                    _subscriptions[++_lastSubscription] = new Subscription(filter, TimeSpan.FromSeconds(duration));
                    return Ok(new JsonObject { ["id"] = _lastSubscription });
                case "log/pull":
                    if (!ulong.TryParse(query["id"], out var id) || !_subscriptions.TryGetValue(id, out var subscription))
                        return Error(ErrorInvalidParameter, "invalid subscription id");
                    // The pull answers at once with whatever is queued; a timeout parameter, with
                    // which a device waits for the first event, is ignored here.
                    subscription.LastPull = DateTime.UtcNow;
                    var events = new JsonArray(subscription.Queue.ToArray());
                    subscription.Queue.Clear();
                    return Ok(new JsonObject { ["events"] = events });
                case "door/config":
                    var door = new JsonObject { ["lock"] = new JsonObject { ["switch"] = 1 } };
                    if (_hasSensor)
                        door["sensor"] = new JsonObject { ["inputPort"] = "input1", ["inverted"] = false };
                    return Ok(new JsonObject { ["doors"] = new JsonArray(door) });
                case "io/status":
                    if (!_hasSensor || query["port"] != "input1")
                        return Error(ErrorInvalidParameter, "invalid port");
                    return Ok(new JsonObject { ["ports"] = new JsonArray(new JsonObject { ["port"] = "input1", ["state"] = _doorOpen }) });
                case "switch/status":
                    var lockSwitch = new JsonObject { ["switch"] = 1, ["active"] = _active };
                    if (!_legacy)
                    {
                        lockSwitch["locked"] = _locked;
                        lockSwitch["held"] = _held;
                    }
                    return Ok(new JsonObject { ["switches"] = new JsonArray(lockSwitch) });
                case "switch/ctrl":
                    return SwitchControl(query["switch"], query["action"]);
                case "accesspoint/config":
                case "accesspoint/status":
                case "accesspoint/lock":
                    return _legacy ? AccessPoint(path, query) : Error(ErrorNotSupported, "function not supported");
                default:
                    return Error(ErrorNotSupported, "function not supported");
            }
        }
    }

    JsonObject SwitchControl(string lockSwitch, string action)
    {
        if (lockSwitch != "1")
            return Error(ErrorInvalidParameter, "invalid switch");
        if (action == "trigger")
        {
            if (_active)
                return Error(ErrorProcessing, "switch is active");
            SetActive(true);
            Task.Delay(TriggerTime).ContinueWith(_ => { lock (_lock) SetActive(false); });
            return Ok();
        }
        if (_legacy && action is "hold" or "release" or "lock" or "unlock")
            return Error(ErrorNotSupported, "function not supported");
        switch (action)
        {
            case "hold": _held = true; break;
            case "release": _held = false; break;
            case "lock": _locked = true; break;
            case "unlock": _locked = false; break;
            default: return Error(ErrorInvalidParameter, "invalid action");
        }
        Queue("SwitchOperationChanged", new JsonObject { ["switch"] = 1, ["enabled"] = true, ["locked"] = _locked, ["held"] = _held });
        return Ok();
    }

    void SetActive(bool active)
    {
        _active = active;
        Queue("SwitchStateChanged", new JsonObject { ["switch"] = 1, ["state"] = active });
    }

    JsonObject AccessPoint(string path, IQueryCollection query)
    {
        JsonNode State(int ap) => new JsonObject { ["id"] = ap, ["enabled"] = true, ["locked"] = _apLocked[ap] };
        if (path != "accesspoint/lock")
            return Ok(new JsonObject { ["accessPoints"] = new JsonArray(State(0), State(1)) });
        if (!int.TryParse(query["id"], out var id) || id < 0 || id > 1 || query["action"] != "lock" && query["action"] != "unlock")
            return Error(ErrorInvalidParameter, "invalid parameter");
        _apLocked[id] = query["action"] == "lock";
        Queue("ApLockStateChanged", new JsonObject { ["ap"] = id, ["state"] = _apLocked[id] });
        return Ok();
    }

    /// <summary>An event a person makes happen at the door; the door sensor and switch blocking follow it.</summary>
    public void Raise(string name, JsonObject parameters)
    {
        lock (_lock)
        {
            if (name == "DoorStateChanged")
                _doorOpen = (string)parameters["state"] == "opened";
            if (name == "SwitchesBlocked")
                _blocked = (string)parameters["state"] == "in";
            Queue(name, parameters);
        }
    }

    void Queue(string name, JsonObject parameters)
    {
        // Unpulled subscriptions are dropped only here, when an event is queued, not as soon as
        // their duration passes as on a device; until then a late pull still succeeds.
        foreach (var expired in _subscriptions.Where(s => DateTime.UtcNow - s.Value.LastPull > s.Value.Duration).Select(s => s.Key).ToList())
            _subscriptions.Remove(expired);
        foreach (var subscription in _subscriptions.Values.Where(s => s.Filter.Contains(name)))
            subscription.Queue.Add(new JsonObject
            {
                ["id"] = ++_lastEvent,
                ["utcTime"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["upTime"] = (int)(DateTime.UtcNow - _started).TotalSeconds,
                ["event"] = name,
                ["params"] = parameters.DeepClone()
            });
    }

    static JsonObject Ok(JsonObject result = null) => new() { ["success"] = true, ["result"] = result };

    static JsonObject Error(int code, string description) =>
        new() { ["success"] = false, ["error"] = new JsonObject { ["code"] = code, ["description"] = description } };

    class Subscription(string[] filter, TimeSpan duration)
    {
        public string[] Filter { get; } = filter;
        public TimeSpan Duration { get; } = duration;
        public DateTime LastPull { get; set; } = DateTime.UtcNow;
        public List<JsonNode> Queue { get; } = new();
    }
}
