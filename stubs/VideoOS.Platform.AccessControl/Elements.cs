// Stand-in for the host's access-control plug-in API: the elements a configuration is made of.
using System.Collections.Generic;
using System.Linq;
using VideoOS.Platform.AccessControl.Plugin;

namespace VideoOS.Platform.AccessControl.Elements
{
    public abstract class ACElement
    {
        protected ACElement(string id, string name, string iconKey, IEnumerable<ACProperty> properties)
        {
            Id = id;
            Name = name;
            IconKey = iconKey;
            Properties = properties?.ToArray() ?? new ACProperty[0];
        }

        public string Id { get; }
        public string Name { get; }
        public string IconKey { get; }
        public ACProperty[] Properties { get; }
    }

    public class ACUnit : ACElement
    {
        public ACUnit(string id, string name, string iconKey, IEnumerable<ACProperty> properties, string instanceTypeId,
            string parentInstanceId = null, IEnumerable<string> excludedCommandTypeIds = null)
            : base(id, name, iconKey, properties)
        {
            InstanceTypeId = instanceTypeId;
            ParentInstanceId = parentInstanceId;
            ExcludedCommandTypeIds = excludedCommandTypeIds?.ToArray() ?? new string[0];
        }

        public string InstanceTypeId { get; }
        public string ParentInstanceId { get; }
        public string[] ExcludedCommandTypeIds { get; }
    }

    public class ACServer : ACElement
    {
        public ACServer(string id, string name, string iconKey, IEnumerable<ACProperty> properties, string instanceTypeId)
            : base(id, name, iconKey, properties)
        {
            InstanceTypeId = instanceTypeId;
        }

        public string InstanceTypeId { get; }
    }

    /// <summary>A server or unit type: the states, commands and events its instances have.</summary>
    public abstract class ACOperationableType : ACElement
    {
        protected ACOperationableType(string id, string name, string iconKey, IEnumerable<ACProperty> properties, IEnumerable<string> categories,
            IEnumerable<string> stateTypeIds, IEnumerable<string> commandTypeIds, IEnumerable<string> eventTypeIds)
            : base(id, name, iconKey, properties)
        {
            Categories = categories?.ToArray() ?? new string[0];
            StateTypeIds = stateTypeIds?.ToArray() ?? new string[0];
            CommandTypeIds = commandTypeIds?.ToArray() ?? new string[0];
            EventTypeIds = eventTypeIds?.ToArray() ?? new string[0];
        }

        public string[] Categories { get; }
        public string[] StateTypeIds { get; }
        public string[] CommandTypeIds { get; }
        public string[] EventTypeIds { get; }
    }

    public class ACServerType : ACOperationableType
    {
        public ACServerType(string id, string name, string iconKey, IEnumerable<ACProperty> properties, IEnumerable<string> categories,
            IEnumerable<string> stateTypeIds, IEnumerable<string> commandTypeIds, IEnumerable<string> eventTypeIds)
            : base(id, name, iconKey, properties, categories, stateTypeIds, commandTypeIds, eventTypeIds)
        {
        }
    }

    public class ACUnitType : ACOperationableType
    {
        public ACUnitType(string id, string name, string iconKey, IEnumerable<ACProperty> properties, IEnumerable<string> categories,
            IEnumerable<string> stateTypeIds, IEnumerable<string> commandTypeIds, IEnumerable<string> eventTypeIds)
            : base(id, name, iconKey, properties, categories, stateTypeIds, commandTypeIds, eventTypeIds)
        {
        }
    }

    /// <summary>A state, event or command type.</summary>
    public abstract class ACCategorizedType : ACElement
    {
        protected ACCategorizedType(string id, string name, string iconKey, IEnumerable<ACProperty> properties, IEnumerable<string> categories)
            : base(id, name, iconKey, properties)
        {
            Categories = categories?.ToArray() ?? new string[0];
        }

        public string[] Categories { get; }
    }

    public class ACStateType : ACCategorizedType
    {
        public ACStateType(string id, string name, string iconKey, IEnumerable<ACProperty> properties = null, IEnumerable<string> categories = null)
            : base(id, name, iconKey, properties, categories)
        {
        }
    }

    public class ACEventType : ACCategorizedType
    {
        public ACEventType(string id, string name, string iconKey, IEnumerable<ACProperty> properties = null, IEnumerable<string> categories = null)
            : base(id, name, iconKey, properties, categories)
        {
        }
    }

    public class ACCommandType : ACCategorizedType
    {
        public ACCommandType(string id, string name, string iconKey, IEnumerable<ACProperty> properties, IEnumerable<string> categories, int miscellaneousOrder)
            : base(id, name, iconKey, properties, categories)
        {
        }
    }
}
