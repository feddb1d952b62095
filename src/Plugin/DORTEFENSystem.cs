/*
 * Acts as the root object that the access-control platform creates for a configured system. It
 * builds and exposes the six managers and an ASCClient, and applies configuration properties.
 * Managers receive this instance and reach each other through ISystem, whose explicit members
 * return the concrete manager types while the overrides return the platform base types. Init must
 * run before SetProperties, which writes Address, Port, User and Pass into the configuration
 * manager, rebuilds the external browser command from them and then initializes the ASCClient.
 * Close unloads the configuration.
 */
using System;
using System.Collections.Generic;
using VideoOS.Platform.AccessControl.Plugin;
using VideoOS.Platform.AccessControl;
using DORTEFEN.Managers;
using DORTEFEN.Units;

namespace DORTEFEN.Plugin
{
    public class DORTEFENSystem : ACSystem, ISystem
    {
        /// <summary>
        /// Filled only by SetProperties, which clears it first, so it holds at most one command.
        /// </summary>
        readonly List<ACExternalCommand> _externalCommands = new List<ACExternalCommand>();

        private DORTEFENConnectionManager _connectionManager;
        private DORTEFENConfigurationManager _configurationManager;
        private DORTEFENCredentialHolderManager _credentialHolderManager;
        private DORTEFENCommandManager _commandManager;
        private DORTEFENStateManager _stateManager;
        private DORTEFENEventManager _eventManager;
        private ASCClient _ascClient;
        static readonly ILogger logger = Logger.GetLogger<DORTEFENSystem>();

        public override ACConnectionManager ConnectionManager => _connectionManager;

        public override ACConfigurationManager ConfigurationManager => _configurationManager;

        public override ACCredentialHolderManager CredentialHolderManager => _credentialHolderManager;

        public override ACCommandManager CommandManager => _commandManager;

        public override ACStateManager StateManager => _stateManager;

        public override ACEventManager EventManager => _eventManager;

        #region Implementation of ISystem

        /// <summary>
        /// These explicit members let managers such as the command manager use concrete types, for
        /// example reading ActiveConfiguration from the configuration manager.
        /// </summary>
        DORTEFENConnectionManager ISystem.ConnectionManager => _connectionManager;

        public override IEnumerable<ACExternalCommand> ExternalCommands => _externalCommands;

        DORTEFENConfigurationManager ISystem.ConfigurationManager => _configurationManager;

        DORTEFENCredentialHolderManager ISystem.CredentialHolderManager => _credentialHolderManager;

        DORTEFENCommandManager ISystem.CommandManager => _commandManager;

        DORTEFENStateManager ISystem.StateManager => _stateManager;

        DORTEFENEventManager ISystem.EventManager => _eventManager;

        public override void Init(ACConfiguration configuration)
        {
            logger.TraceCall("", nameof(Init));
            
            try
            {
                // Created first because the configuration manager's constructor takes the
                // connection manager.
                _connectionManager = new DORTEFENConnectionManager(this);

                _configurationManager = new DORTEFENConfigurationManager(this, configuration, _connectionManager);

                _credentialHolderManager = new DORTEFENCredentialHolderManager(this);
                _commandManager = new DORTEFENCommandManager(this);
                _stateManager = new DORTEFENStateManager(this);
                _eventManager = new DORTEFENEventManager(this);

                // The client receives the configuration here but is only initialized later, in
                // SetProperties.
                _ascClient = new ASCClient(this, configuration);
            }
            catch (Exception ex)
            {
                // Construction failures are logged and not rethrown.
                LogException(ex);
            }

           
        }

        public override void Close()
        {
            logger.TraceCall("", nameof(Close));
            _configurationManager.UnloadConfiguration();
        }

        public override void SetProperties(IEnumerable<ACProperty> properties)
        {
            logger.TraceCall("", nameof(SetProperties));

            foreach (var property in properties)
            {
                // Keys other than the four handled here are ignored.
                switch(property.Key)
                {
                    case "Address":
                        _configurationManager.Address = property.Value;
                        break;

                    case "Port":
                        // The value is parsed as an integer, so "8443" sets Port to 8443.
                        int port = _configurationManager.Port;
                        int.TryParse(property.Value, out port);
                        _configurationManager.Port = port;
                        break;

                    case "User":
                        _configurationManager.UserName = property.Value;
                        break;

                    case "Pass":
                        _configurationManager.Password = property.Value;
                        break;
                }
            }


            // Clearing before adding keeps repeated SetProperties calls from piling up duplicate
            // commands.
            _externalCommands.Clear();
                    
            Uri uri = new Uri($"https://{_configurationManager.Address}:{_configurationManager.Port}/");

            ACExternalCommand command = new ACExternalCommand(
                displayName: Resources.StringResources.ExternalCommand_AccessManagement,
                uriToCall: uri.ToString(),
                externalCommandType: ACExternalCommandTypes.OpenUrlInExternalBrowser,
                localization: 1
            );

            _externalCommands.Add(command);

            // Runs last so the client sees the address, port and credentials set above.
            _ascClient.Init();
        }

        public ASCClient ASCClient => _ascClient;

        #endregion

		#region private methods
		
		/// <summary>
		/// These helpers tag every message with the fixed source name "DORTEFENSystem".
		/// </summary>
		private void LogException(Exception ex)
        {
            MilestoneLogger.LogException("DORTEFENSystem", ex);
        }

        private void LogInfo(string message)
        {
            MilestoneLogger.LogInfo("DORTEFENSystem", message);
        }

        private void LogError(string message)
        {
            MilestoneLogger.LogError("DORTEFENSystem", message);
        }

        #endregion
    }    
}
