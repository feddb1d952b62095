// Stand-in for the host's access-control plug-in API (the base classes the host loads and drives).
// Only the members that src calls, plus plain C# events through which the host stand-in hears
// what the plug-in fires.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace VideoOS.Platform.AccessControl.Plugin
{
    public abstract class ACPluginDefinition
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract string Manufacturer { get; }
        public abstract string VersionString { get; }
        public abstract List<ACPlugin> ACPlugins { get; }
        public abstract void Init();
        public abstract void Close();
    }

    public abstract class ACPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract Version Version { get; }
        public abstract string VersionText { get; }
        public abstract Image Icon { get; }
        public abstract void Init();
        public abstract void Close();
        public abstract IEnumerable<ACIconInfo> GetIcons();
        public abstract IEnumerable<ACCategoryInfo> GetCategories();
        public abstract IEnumerable<ACPropertyDefinition> GetPropertyDefinitions();
        public abstract ACPropertyValidationResult ValidateProperties(IEnumerable<ACProperty> properties);
        public abstract ACSystem GenerateAccessControlSystem();
    }

    public abstract class ACSystem
    {
        public abstract ACConnectionManager ConnectionManager { get; }
        public abstract ACConfigurationManager ConfigurationManager { get; }
        public abstract ACCredentialHolderManager CredentialHolderManager { get; }
        public abstract ACCommandManager CommandManager { get; }
        public abstract ACStateManager StateManager { get; }
        public abstract ACEventManager EventManager { get; }
        public abstract IEnumerable<ACExternalCommand> ExternalCommands { get; }
        public abstract void Init(ACConfiguration configuration);
        public abstract void Close();
        public abstract void SetProperties(IEnumerable<ACProperty> properties);
    }

    public abstract class ACConnectionManager
    {
        public abstract void Connect();
        public abstract void Disconnect();
    }

    public abstract class ACConfigurationManager
    {
        public event EventHandler<ACFetchConfigurationStatusChangedEventArgs> FetchConfigurationStatusChanged;
        public abstract void ApplyConfiguration(ACConfiguration configuration);
        public abstract void StartFetchConfiguration();
        public abstract void CancelFetchConfiguration();

        protected void FireFetchConfigurationStatusChanged(ACFetchConfigurationStatusChangedEventArgs args)
        {
            FetchConfigurationStatusChanged?.Invoke(this, args);
        }
    }

    public abstract class ACCredentialHolderManager
    {
        public event Action<IEnumerable<ACCredentialHolder>> CredentialHoldersChanged;
        public event Action<IEnumerable<string>> CredentialHoldersInvalidated;
        public virtual bool CredentialHolderImageOverrideEnabled => false;
        public virtual bool CredentialHolderSearchSupported => false;
        public abstract ACCredentialHolder GetCredentialHolder(string credentialHolderId);
        public abstract ACCredentialHolderSearchResults SearchCredentialHolders(string searchString, int searchLimit);

        protected void FireCredentialHoldersChanged(IEnumerable<ACCredentialHolder> credentialHolders)
        {
            CredentialHoldersChanged?.Invoke(credentialHolders);
        }

        protected void FireCredentialHoldersInvalidated(IEnumerable<string> credentialHolderIds)
        {
            CredentialHoldersInvalidated?.Invoke(credentialHolderIds);
        }
    }

    public abstract class ACCommandManager
    {
        public abstract ACCommandResult ExecuteCommand(string operationableInstanceId, string commandTypeId);
    }

    public abstract class ACStateManager
    {
        public event Action<IEnumerable<ACState>> StatesChanged;
        public abstract IEnumerable<ACState> GetStates(IEnumerable<string> operationableInstanceIds);

        protected void FireStatesChanged(IEnumerable<ACState> states)
        {
            StatesChanged?.Invoke(states);
        }
    }

    public abstract class ACEventManager
    {
        public event Action<IEnumerable<ACEvent>> EventsOccurred;

        protected void FireEventsOccurred(IEnumerable<ACEvent> events)
        {
            EventsOccurred?.Invoke(events);
        }
    }

    public static class ACUtil
    {
        /// <summary>The host's version; the stand-in host sets none.</summary>
        public static Version EventServerVersion { get; set; }

        public static void Log(bool isError, string source, string message)
        {
            // This stub prints each entry to the console as ERROR or INFO followed by the source
            // in brackets; the SDK's ACUtil.Log writes to the host's log instead.
            Console.WriteLine($"{(isError ? "ERROR" : "INFO")} [{source}] {message}");
        }
    }
}
