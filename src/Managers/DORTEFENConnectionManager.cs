/*
 * Starts and stops the plugin's state, event and credential-holder managers and the door clients
 * held in the configuration manager's active map. Connecting starts the three managers in order,
 * queues client initialization on the thread pool and marks the connection as open; disconnecting
 * stops the managers, disposes the clients and marks it closed. The configuration manager uses
 * IsConnected to decide whether to disconnect and reconnect around a configuration change.
 */
using System;
using System.Threading;
using VideoOS.Platform.AccessControl.Plugin;
using DORTEFEN.Plugin;
using DORTEFEN.Resources;
using DORTEFEN.Units;

namespace DORTEFEN.Managers
{
    /// <inheritdoc/>
    public class DORTEFENConnectionManager : ACConnectionManager
    {
        private static readonly ILogger logger = Logger.GetLogger<DORTEFENConnectionManager>();
        private ISystem _system;

        public bool IsConnected { get; private set; }

        internal DORTEFENConnectionManager(ISystem system)
        {
            _system = system;
        }

        /// <inheritdoc/>
        public override void Connect()
        {
            logger.TraceCall("");
            try
            {
                _system.StateManager.Start();
                _system.EventManager.Start();
                _system.CredentialHolderManager.Start();
                // Initialization runs asynchronously, so IsConnected becomes true before the
                // clients are ready.
                ThreadPool.QueueUserWorkItem(InitClients);
                IsConnected = true;
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        /// <summary>
        /// Iterates the live map without locking, so it depends on the configuration not being
        /// rewritten while it runs; only units that are HIPClient, or derive from it, are
        /// initialized.
        /// </summary>
        private void InitClients(object state)
        {
            foreach (IUnit unit in _system.ConfigurationManager.ActiveConfiguration.Values)
            {
                if (unit is HIPClient hipUnit)
                    hipUnit.Init();
            }
        }

        /// <inheritdoc/>
        public override void Disconnect()
        {
            logger.TraceCall("");
            try
            {
                _system.StateManager.Stop();
                _system.EventManager.Stop();
                _system.CredentialHolderManager.Stop();
                // Clients are disposed after the managers stop, while the map still holds them;
                // the configuration manager clears the map only after this returns.
                ClearClients();
                IsConnected = false;
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        private void ClearClients()
        {
            foreach (IUnit unit in _system.ConfigurationManager.ActiveConfiguration.Values)
            {
                if (unit is HIPClient hipUnit)
                    hipUnit.Dispose();
            }
        }

        private void LogException(Exception ex)
        {
            MilestoneLogger.LogException("DORTEFENConnectionManager", ex);
        }

        private void LogInfo(string message)
        {
            MilestoneLogger.LogInfo("DORTEFENConnectionManager", message);
        }

        private void LogError(string message)
        {
            MilestoneLogger.LogError("DORTEFENConnectionManager", message);
        }
    }
}
