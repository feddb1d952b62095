/*
 * Keeps the plugin's active configuration, a map from unit id to server and door/access-point
 * client objects, and fetches a new one from the remote server on request. Applying a
 * configuration disconnects the connection manager if it was connected, rebuilds the map, then
 * reconnects. The connection manager reads the same map to start and dispose clients. Fetching
 * runs on a background thread: it reads devices, checks the remote version, turns matching devices
 * into door and access-point units, adds the type, server and server-type definitions, and reports
 * the result or an error message through status events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VideoOS.Platform.AccessControl;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.Plugin;
using DORTEFEN.Entitites;
using DORTEFEN.Plugin;
using DORTEFEN.Resources;
using DORTEFEN.Units;
using TypeCategories = VideoOS.Platform.AccessControl.TypeCategories;

namespace DORTEFEN.Managers
{
    /// <inheritdoc />
    public class DORTEFENConfigurationManager : ACConfigurationManager
    {
        private static readonly ILogger logger = Logger.GetLogger<DORTEFENConfigurationManager>();
        private readonly ISystem _system;
        private readonly DORTEFENConnectionManager _connectionManager;
        private ASCServer _ascServer;
        /// <summary>
        /// Live map shared with the connection manager, which iterates it on connect and
        /// disconnect; keyed by element id, so duplicate ids make Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, IUnit> _activeConfig;
        private CancellationTokenSource _fetchCancellation;

        internal DORTEFENConfigurationManager(ISystem system, ACConfiguration configuration, DORTEFENConnectionManager connectionManager)
        {
            _system = system;
            _connectionManager = connectionManager;
            _activeConfig = new Dictionary<string, IUnit>();
            // Builds the initial map; on first construction the connection manager is normally not
            // yet connected, so no reconnect happens.
            WriteConfiguration(configuration);
        }

        /// <inheritdoc/>
        public override void ApplyConfiguration(ACConfiguration configuration)
        {
            logger.TraceCall("");
            WriteConfiguration(configuration);
        }

        private void WriteConfiguration(ACConfiguration configuration)
        {
            // The disconnect must come before the map is cleared so the connection manager
            // disposes the old clients while they are still in the map; reconnecting afterwards
            // initializes the new ones.
            var wasConnected = false;
            if (_connectionManager.IsConnected)
            {
                wasConnected = true;
                _connectionManager.Disconnect();
            }

            _ascServer = null;
            _activeConfig.Clear();
            // A null configuration leaves the map empty and the server null, and still reconnects
            // if a connection was open.
            if (configuration != null)
            {
                _ascServer = new ASCServer(configuration.ACServer.Id, configuration.ACServer.Name);
                var acUnits = configuration.ACElements.OfType<ACUnit>().ToArray();

                // The map holds the same server instance as _ascServer, so the state the state
                // manager sets on it is the one GetStates reads.
                _activeConfig.Add(_ascServer.Id, _ascServer);

                // Units of any other instance type are skipped; an id already added (including the
                // server's) makes Add throw.
                foreach (var unit in acUnits)
                {
                    if (unit.InstanceTypeId == "DoorUnit")
                    {
                        var client = new HIPClient(unit);
                        _activeConfig.Add(client.Id, client);
                    }
                    if (unit.InstanceTypeId == "AccessPointUnit")
                    {
                        var client = new HIPClientAU(unit);
                        _activeConfig.Add(client.Id, client);
                    }
                }
            }

            if (wasConnected)
            {
                _connectionManager.Connect();
            }
        }

        /// <summary>
        /// Empties the map without disposing clients, so callers should disconnect first if clients
        /// may be running.
        /// </summary>
        internal void UnloadConfiguration()
        {
            _activeConfig.Clear();
        }

        /// <inheritdoc />
        public override void StartFetchConfiguration()
        {
            logger.TraceCall("");
            // A new token source is made per fetch, so a cancel only affects the most recent
            // fetch.
            _fetchCancellation = new CancellationTokenSource();
            var cancellation = _fetchCancellation.Token;
            var thread = new Thread(() => FetchConfig(cancellation))
            {
                Name = "ConfigThread",
                IsBackground = true
            };
            thread.Start();
        }

        /// <inheritdoc />
        public override void CancelFetchConfiguration()
        {
            logger.TraceCall("");
            _fetchCancellation?.Cancel();
        }

        /// <summary>
        /// Cancellation is only checked after GetDoors returns, so a cancel during the device
        /// request is noticed only once that request completes. Every path ends with exactly one
        /// final status event, either the built configuration or a message, after the first 0.5
        /// progress report.
        /// </summary>
        private void FetchConfig(CancellationToken cancellation)
        {
            try
            {
                FireFetchConfigurationStatusChanged(new ACFetchConfigurationStatusChangedEventArgs(0.5, ""));
                var deviceConfiguration = GetDoors();
                cancellation.ThrowIfCancellationRequested();
                if (deviceConfiguration == null)
                {
                    throw new ACConfigurationException("Getting devices failed!");
                }
                FireFetchConfigurationStatusChanged(new ACFetchConfigurationStatusChangedEventArgs(BuildConfiguration(deviceConfiguration)));
            }
            catch (VersionMismatchException ex)
            {
                // The version exception is handled before the general handler so the user gets the
                // minimal and current versions in a resource-formatted message.
                LogError($"Minimal version of BRILEVIO Access Commander not satisfied (minimal version: {ex.MinimalVersion}, used version: {ex.CurrentVersion})");
                var message = string.Format(StringResources.ConfigurationManager_MinimalVersion, ex.MinimalVersion, ex.CurrentVersion);
                FireFetchConfigurationStatusChanged(new ACFetchConfigurationStatusChangedEventArgs(message));
            }
            catch (ACConfigurationException ex)
            {
                LogException(ex);
                FireFetchConfigurationStatusChanged(new ACFetchConfigurationStatusChangedEventArgs(StringResources.Config_FetchConfigError));
            }
            catch (OperationCanceledException ex)
            {
                LogException(ex);
                FireFetchConfigurationStatusChanged(new ACFetchConfigurationStatusChangedEventArgs(StringResources.Config_FetchConfigCanceled));
            }
            catch (Exception ex)
            {
                LogException(ex);
                FireFetchConfigurationStatusChanged(new ACFetchConfigurationStatusChangedEventArgs(StringResources.Config_FetchConfigError));
            }
        }

        /// <summary>
        /// The remote elements are copied so the type and server entries are appended to a new
        /// list. The server element refers to its type by the id "ASCServerTypeID", so both strings
        /// must stay in step; a null Address just yields a name ending in "on ".
        /// </summary>
        private ACConfiguration BuildConfiguration(IEnumerable<ACElement> remoteConfiguration)
        {
            var elements = new List<ACElement>(remoteConfiguration);
            FillTypes(elements);
            var serverType = new ACServerType("ASCServerTypeID", "Access Commander Server", ACBuiltInIconKeys.Server, new List<ACProperty>(), new List<string>(), 
                        TypeDefinitions.ServerStateTypes.Select(x => x.Id).ToArray(), new List<string>(), new List<string>());
            var server = new ACServer("ASCServerID", "Access Commander Server on " + this.Address, ACBuiltInIconKeys.Server, new List<ACProperty>(), "ASCServerTypeID");
            elements.Add(serverType);
            elements.Add(server);
            return ACConfiguration.CreateACConfiguration(DateTime.UtcNow, elements);
        }

        /// <summary>
        /// The door unit type lists the ids of all door states, commands and events from the shared
        /// definitions, while the access-point type passes nulls for properties, states, commands
        /// and events.
        /// </summary>
        private void FillTypes(List<ACElement> elements)
        {
            elements.AddRange(TypeDefinitions.ServerStateTypes);
            elements.AddRange(TypeDefinitions.DoorStateTypes);
            elements.AddRange(TypeDefinitions.DoorEventTypes);
            elements.AddRange(TypeDefinitions.CommandTypes);
            elements.Add(
                new ACUnitType("DoorUnit", "Door Unit",
                    ACBuiltInIconKeys.Door, new List<ACProperty>(), new List<string>{ TypeCategories.ACBuiltInUnitTypeCategories.Door },
                    TypeDefinitions.DoorStateTypes.Select(x => x.Id).ToArray(),
                    TypeDefinitions.CommandTypes.Select(d => d.Id),
                    TypeDefinitions.DoorEventTypes.Select(e => e.Id))
                );
            elements.Add(new ACUnitType("AccessPointUnit", "Access Point",
                    ACBuiltInIconKeys.AccessPoint, null, new List<string> { TypeCategories.ACBuiltInUnitTypeCategories.AccessPoint }, null, null, null));
        }

        private IEnumerable<ACElement> GetDoors()
        {
            Version currentVersion;
            // The device call also returns the remote version through the out parameter, which is
            // checked before any device is converted.
            IEnumerable<Device> devices = _system.ASCClient.GetDevices(out currentVersion);
            CheckACVersion(currentVersion);

            List<ACElement> configuration = new List<ACElement>();

            foreach (var device in devices)
            {
                // Only devices whose product name is in the variant list become units; others are
                // silently left out.
                if (HIPProductName.Variants.Contains(device.ProductName))
                {
                    var data = new List<ACProperty>
                    {
                        new ACProperty("serialNumber", device.SerialNumber),
                        new ACProperty("ipAddress", device.IPAddress),
                        new ACProperty("port", device.Port.ToString()),
                        new ACProperty("productName", device.ProductName),
                        new ACProperty("login", device.Login),
                        new ACProperty("password", device.Password),
                        new ACProperty("softwareVersion", device.SoftwareVersion),
                    };
                    Features unitFeatures = new Features(device.ProductName, device.SoftwareVersion);

                    // Commands whose features are absent are collected here and passed as the
                    // unit's last constructor argument; for example, a device with neither hold
                    // nor lockdown gets CmdDoorHold, CmdDoorLockdown and CmdDoorNormal.
                    List<string> cmds = new List<string>();
                    if(!unitFeatures.DoorHold) cmds.Add("CmdDoorHold");
                    if(!unitFeatures.DoorLockdown)
                    {
                        cmds.Add("CmdDoorLockdown");
                        cmds.Add("CmdDoorNormal");
                    }

                    // Ids are built from the serial number, so serial 1234 yields door "_D1234"
                    // and access point "_ACP1234"; two devices with the same serial would produce
                    // duplicate ids.
                    var unit = new ACUnit("_D" + device.SerialNumber,
                        device.Name,
                        ACBuiltInIconKeys.Door, data, "DoorUnit", null, cmds);
                    configuration.Add(unit);

                    // The access point is linked to its door by passing the door unit's id.
                    configuration.Add(new ACUnit("_ACP" + device.SerialNumber, device.Name + " access point",
                            ACBuiltInIconKeys.AccessPoint, new List<ACProperty>(), "AccessPointUnit", unit.Id));
                }
            }
            return configuration;
        }

        private static void CheckACVersion(Version currentVersion)
        {
            // Uses Version's comparison, so for example 2.3 against a minimum of 2.4 throws and
            // the fetch reports the version message.
            if (currentVersion < ACVersion.MinimalVersion)
            {
                throw new VersionMismatchException(ACVersion.MinimalVersion, currentVersion);
            }
        }

        /// <summary>
        /// Returns the live map itself, not a copy, so changes by WriteConfiguration are seen by
        /// readers.
        /// </summary>
        public Dictionary<string, IUnit> ActiveConfiguration => _activeConfig;

        private void LogException(Exception ex)
        {
            MilestoneLogger.LogException("DORTEFENConfigurationManager", ex);
        }

        private void LogInfo(string message)
        {
            MilestoneLogger.LogInfo("DORTEFENConfigurationManager", message);
        }

        private void LogError(string message)
        {
            MilestoneLogger.LogError("DORTEFENConfigurationManager", message);
        }

        internal string Address { get; set; }

        internal int Port { get; set; }

        internal string UserName { get; set; }

        internal string Password { get; set; }

        internal ASCServer ASCServer => _ascServer;
    }
}
