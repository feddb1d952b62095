/*
 * Reports door and server states to the base ACStateManager. Start subscribes to StatusChanged on
 * every HIPClient in the active configuration, then marks the ASC server connected and fires its
 * state. Stop unsubscribes the same clients and fires the disconnected state. Each client change
 * is forwarded as that client's current Status.
 */
using DORTEFEN.Plugin;
using System.Collections.Generic;
using System.Linq;
using VideoOS.Platform.AccessControl.Plugin;

namespace DORTEFEN.Managers
{
    public class DORTEFENStateManager : ACStateManager
    {
        ISystem _system;
        static readonly ILogger logger = Logger.GetLogger<DORTEFENStateManager>();
        internal DORTEFENStateManager(ISystem system)
        {
            _system = system;
        }

        internal void Start()
        {
            foreach (var item in _system.ConfigurationManager.ActiveConfiguration.Values)
            {
                if (item is Units.HIPClient client)
                    client.StatusChanged += client_StatusChanged;
            }

            SetServerOnline();
        }

        internal void Stop()
        {
            foreach (var item in _system.ConfigurationManager.ActiveConfiguration.Values)
            {
                if (item is Units.HIPClient client)
                    client.StatusChanged -= client_StatusChanged;
            }

            SetServerOffline();
        }

        void client_StatusChanged(Units.HIPClient unit)
        {
            DoorStatusChanged(unit);
        }

        /// <summary>
        /// Returns a enumerable of the latest states of the doors based on a given enumerable of their IDs.
        /// </summary>
        /// <param name="operationableInstanceIds"></param>
        /// <returns></returns>
        public override IEnumerable<ACState> GetStates(IEnumerable<string> operationableInstanceIds)
        {
            logger.TraceCall();

            // The Select is deferred, so each id is looked up when the caller enumerates the
            // result, against the active configuration at that moment.
            return operationableInstanceIds.Select(x => _system.ConfigurationManager.ActiveConfiguration[x].Status);
        }

        /// <summary>
        /// Called by the <see cref="DORTEFEN.Units.HIPClient"/> to fire an event when it's state has changed
        /// </summary>
        /// <param name="door"></param>
        internal void DoorStatusChanged(Units.HIPClient door)
        {
            // Fires a one-element change holding the door's Status as read at this moment.
            FireStatesChanged(new[] { door.Status });
        }

        internal void SetServerOffline()
        {
            // Connected is set before Status is read, so the state that is fired is read after the
            // change.
            _system.ConfigurationManager.ASCServer.Connected = false;
            var serverOfflineList = new List<ACState>();
            serverOfflineList.Add(_system.ConfigurationManager.ASCServer.Status);
            FireStatesChanged(serverOfflineList);
        }

        internal void SetServerOnline()
        {
            _system.ConfigurationManager.ASCServer.Connected = true;
            var serverOnlineList = new List<ACState>();
            serverOnlineList.Add(_system.ConfigurationManager.ASCServer.Status);
            FireStatesChanged(serverOnlineList);
        }

        #region Private methods

        private void LogInfo(string message)
        {
            MilestoneLogger.LogInfo(nameof(DORTEFENStateManager), message);
        }

        private void LogError(string message)
        {
            MilestoneLogger.LogError(nameof(DORTEFENStateManager), message);
        }

        #endregion
    }
}
