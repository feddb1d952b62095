/*
 * Executes door commands from the access-control platform against units in the active
 * configuration, and raises a matching event when a command runs. ExecuteCommand finds the target
 * by id through the shared ISystem's configuration manager and requires it to be an HIPClient. It
 * then maps the command type id to one client call and passes that call's result to TriggerEvent.
 * TriggerEvent fires an ACEvent through the system's event manager only when the result reports
 * Executed, and returns the result unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VideoOS.Platform.AccessControl.Plugin;
using VideoOS.Platform.AccessControl.Elements;
using DORTEFEN.Plugin;
using DORTEFEN.Units;

namespace DORTEFEN.Managers
{
    public class DORTEFENCommandManager : ACCommandManager
    {
        private static readonly ILogger logger = Logger.GetLogger<DORTEFENCommandManager>();

        #region Private Variables
        private ISystem _system;
        #endregion

        /// <summary>
        /// Maps each door event type id to its display name, built once at construction;
        /// ToDictionary throws if DoorEventTypes holds a duplicate id.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _eventName;

        #region Constructor
        internal DORTEFENCommandManager(ISystem system)
        {
            _system = system;

            _eventName = TypeDefinitions.DoorEventTypes.ToDictionary(x => x.Id, x => x.Name);
        }
        #endregion

        #region Overrides
        public override ACCommandResult ExecuteCommand(string operationableInstanceId, string commandTypeId)
        {
            logger.TraceCall("", nameof(ExecuteCommand));

            // An unknown instance id produces a failed result instead of an exception.
            if (!_system.ConfigurationManager.ActiveConfiguration.TryGetValue(operationableInstanceId, out IUnit unit))
            {
                MilestoneLogger.LogError(nameof(DORTEFENCommandManager), $"Target {operationableInstanceId} of command {commandTypeId} is not in Active configuration");
                return new ACCommandResult(false, "Target is not in Active configuration");
            }

            // The as cast yields null for any other unit type, so only HIPClient targets accept
            // commands.
            HIPClient client = unit as HIPClient;

            if (client == null)
            {
                MilestoneLogger.LogError(nameof(DORTEFENCommandManager), $"Target {operationableInstanceId} of command {commandTypeId} does not support commands");
                return new ACCommandResult(false, "Target does not support commands");
            }

            try
            {
                // For example, "CmdDoorHold" calls CommandHold and, if executed, fires
                // "AccessControl.Command.DoorHold".
                switch (commandTypeId)
                {
                    case "CmdDoorTrigger":
                        return TriggerEvent(client.CommandTriggerDoor(), "AccessControl.Command.DoorTrigger", client);

                    case "CmdDoorLockdown":
                        return TriggerEvent(client.CommandLockdown(), "AccessControl.Command.DoorLockdown", client);

                    case "CmdDoorHold":
                        return TriggerEvent(client.CommandHold(), "AccessControl.Command.DoorHold", client);

                    case "CmdDoorNormal":
                        return TriggerEvent(client.CommandNormalOperation(), "AccessControl.Command.DoorNormalOperation", client);

                    default:
                        // Return some artificial result for unmatched command
                        return new ACCommandResult(false, $"Command {commandTypeId} not supported");
                }
            }
            catch(System.Net.WebException ex)
            {
                // Only WebException becomes a failed result here; other exceptions from the client
                // pass to the caller.
                MilestoneLogger.LogError(nameof(DORTEFENCommandManager), $"Call command {commandTypeId} on device {operationableInstanceId} fail: {ex.Message}");
                return new ACCommandResult(false, "Communication fail");
            }
        }

        private ACCommandResult TriggerEvent(ACCommandResult result, string eventType, HIPClient client)
        {
            if (result.Executed)
            {
                // Each event gets a fresh Guid, a UTC timestamp and the client's Id as source, and
                // its name is looked up with the same event type string.
                var eventRecord = new ACEvent(Guid.NewGuid().ToString(), eventType, client.Id, DateTime.UtcNow, _eventName[eventType]);
                // With no event manager the event is skipped, but the command result is still
                // returned.
                _system.EventManager?.FireEventsOccurred(eventRecord);
            }

            return result;
        }
        #endregion
    }
}
