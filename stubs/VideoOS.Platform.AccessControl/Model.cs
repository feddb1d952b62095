// Stand-in for the host's access-control plug-in API: the value types that pass between the
// host and the plug-in, with the members src calls and the getters the host stand-in reads.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using VideoOS.Platform.AccessControl.Elements;

namespace VideoOS.Platform.AccessControl.Plugin
{
    public class ACProperty
    {
        public ACProperty(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public string Value { get; }
    }

    public class ACPropertyDefinition
    {
        public ACPropertyDefinition(string key, string displayName, string defaultValue, int defaultValueLocalization,
            bool isRequired, string toolTip, string propertyType, IEnumerable<ACProperty> options)
        {
            Key = key;
            DisplayName = displayName;
            DefaultValue = defaultValue;
            ToolTip = toolTip;
            PropertyType = propertyType;
            Options = options;
        }

        public string Key { get; }
        public string DisplayName { get; }
        public string DefaultValue { get; }
        public string ToolTip { get; }
        public string PropertyType { get; }
        public IEnumerable<ACProperty> Options { get; }
    }

    public class ACPropertyValidationResult
    {
        /// <summary>Valid.</summary>
        public ACPropertyValidationResult()
        {
            IsValid = true;
        }

        /// <summary>Refused, naming the property and why.</summary>
        public ACPropertyValidationResult(string key, string message)
        {
            Key = key;
            Message = message;
        }

        public bool IsValid { get; }
        public string Key { get; }
        public string Message { get; }
    }

    public class ACIconInfo
    {
        public ACIconInfo(string key, IEnumerable<Image> icons)
        {
            Key = key;
            Icons = icons.ToArray();
        }

        public string Key { get; }
        public Image[] Icons { get; }
    }

    public class ACCategoryInfo
    {
    }

    public enum ACExternalCommandTypes
    {
        OpenUrlInExternalBrowser
    }

    public class ACExternalCommand
    {
        public ACExternalCommand(string displayName, string uriToCall, ACExternalCommandTypes externalCommandType, int localization)
        {
            DisplayName = displayName;
            UriToCall = uriToCall;
            ExternalCommandType = externalCommandType;
        }

        public string DisplayName { get; }
        public string UriToCall { get; }
        public ACExternalCommandTypes ExternalCommandType { get; }
    }

    public class ACConfiguration
    {
        private ACConfiguration(DateTime timestamp, ACElement[] elements)
        {
            Timestamp = timestamp;
            ACElements = elements;
            ACServer = elements.OfType<ACServer>().SingleOrDefault();
        }

        public static ACConfiguration CreateACConfiguration(DateTime timestamp, IEnumerable<ACElement> elements)
        {
            return new ACConfiguration(timestamp, elements.ToArray());
        }

        public DateTime Timestamp { get; }
        public ACServer ACServer { get; }
        public IEnumerable<ACElement> ACElements { get; }
    }

    public class ACConfigurationException : Exception
    {
        public ACConfigurationException(string message) : base(message)
        {
        }
    }

    public class ACFetchConfigurationStatusChangedEventArgs : EventArgs
    {
        /// <summary>Progress, from 0 to 1.</summary>
        public ACFetchConfigurationStatusChangedEventArgs(double progress, string message)
        {
            Progress = progress;
            Message = message;
        }

        /// <summary>The fetch ended with this configuration.</summary>
        public ACFetchConfigurationStatusChangedEventArgs(ACConfiguration configuration)
        {
            Progress = 1;
            Configuration = configuration;
        }

        /// <summary>The fetch failed.</summary>
        public ACFetchConfigurationStatusChangedEventArgs(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public double Progress { get; }
        public string Message { get; }
        public ACConfiguration Configuration { get; }
        public string ErrorMessage { get; }
    }

    public class ACState
    {
        public ACState(string operationableInstanceId, IEnumerable<string> stateTypeIds, string iconKey, IEnumerable<ACProperty> properties = null)
        {
            OperationableInstanceId = operationableInstanceId;
            StateTypeIds = stateTypeIds?.ToArray() ?? new string[0];
            IconKey = iconKey;
            Properties = properties;
        }

        public string OperationableInstanceId { get; }
        public string[] StateTypeIds { get; }
        public string IconKey { get; }
        public IEnumerable<ACProperty> Properties { get; }
    }

    public class ACEvent
    {
        public ACEvent(string id, string eventTypeId, string sourceId, DateTime timestamp, string message,
            string details = null, IEnumerable<string> credentialHolderIds = null, IEnumerable<string> relatedOperationableInstanceIds = null,
            IEnumerable<ACProperty> properties = null)
        {
            Id = id;
            EventTypeId = eventTypeId;
            SourceId = sourceId;
            Timestamp = timestamp;
            Message = message;
            Details = details;
            CredentialHolderIds = credentialHolderIds?.ToArray() ?? new string[0];
            Properties = properties?.ToArray() ?? new ACProperty[0];
        }

        public string Id { get; }
        public string EventTypeId { get; }
        public string SourceId { get; }
        public DateTime Timestamp { get; }
        public string Message { get; }
        public string Details { get; }
        public string[] CredentialHolderIds { get; }
        public ACProperty[] Properties { get; }
    }

    public class ACCommandResult
    {
        public ACCommandResult(bool executed, string errorMessage = null)
        {
            Executed = executed;
            ErrorMessage = errorMessage;
        }

        public bool Executed { get; }
        public string ErrorMessage { get; }
    }

    public class ACCredentialHolder
    {
        public ACCredentialHolder(string id, string name, IEnumerable<string> credentialHolderRoles, Image image, IEnumerable<ACProperty> properties)
        {
            Id = id;
            Name = name;
            CredentialHolderRoles = credentialHolderRoles.ToArray();
            Image = image;
            Properties = properties.ToArray();
        }

        public string Id { get; }
        public string Name { get; }
        public string[] CredentialHolderRoles { get; }
        public Image Image { get; }
        public ACProperty[] Properties { get; }
    }

    public class ACCredentialHolderSearchResult
    {
        public ACCredentialHolderSearchResult(string id, string name, IEnumerable<string> credentialHolderRoles)
        {
            Id = id;
            Name = name;
            CredentialHolderRoles = credentialHolderRoles.ToArray();
        }

        public string Id { get; }
        public string Name { get; }
        public string[] CredentialHolderRoles { get; }
    }

    public class ACCredentialHolderSearchResults
    {
        public ACCredentialHolderSearchResults(ACCredentialHolderSearchResult[] results, bool moreResultsAvailable)
        {
            Results = results;
            MoreResultsAvailable = moreResultsAvailable;
        }

        public ACCredentialHolderSearchResult[] Results { get; }
        public bool MoreResultsAvailable { get; }
    }
}
