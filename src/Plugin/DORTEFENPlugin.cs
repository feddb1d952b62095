using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using VideoOS.Platform.AccessControl.Plugin;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl;
using DORTEFEN.Plugin;
using DORTEFEN.Managers;
using DORTEFEN.Resources;
using System.Drawing;
using Newtonsoft.Json;

namespace DORTEFEN.Plugin
{
    // Do not change the GUID, otherwise existing integrations will break.
    // The actual name can be changed, as well as the version (automatic with MIP plugin builder).
    public class DORTEFENPlugin : ACPlugin
    {
        /// <summary>
        /// Icon set for doors without a state sensor, one bitmap per size from 8x8 to 64x64; the
        /// key string is how units refer to it.
        /// </summary>
        private readonly List<ACIconInfo> _icons = new List<ACIconInfo>
        {
            new ACIconInfo(
                "DoorClosedWithoutSensor",
                new[] {
                    IconResources.doorclosed_without_sensor_8x8,
                    IconResources.doorclosed_without_sensor_16x16,
                    IconResources.doorclosed_without_sensor_24x24,
                    IconResources.doorclosed_without_sensor_32x32,
                    IconResources.doorclosed_without_sensor_48x48,
                    IconResources.doorclosed_without_sensor_64x64
                })

        };

        /// <summary>
        /// Empty until Init builds the definitions; before that GetPropertyDefinitions returns an
        /// empty collection and ValidateProperties accepts everything.
        /// </summary>
        private List<ACPropertyDefinition> _propertyDefinitions = new List<ACPropertyDefinition>();
        /// <summary>
        /// Never filled in this class, so GetCategories always returns an empty collection.
        /// </summary>
        private readonly List<ACCategoryInfo> _categories = new List<ACCategoryInfo>();
        static readonly ILogger logger = Logger.GetLogger<DORTEFENPlugin>();
        /// <summary>
        /// Each plugin will be assigned an unique and unchangeable (hardcoded) guid,
        /// which will be used to find the plugin and instantiate it.
        /// </summary>
        public override Guid Id => new Guid("e54e6dc0-ea1a-4f3c-a7f8-bbfbc4eac823");

        /// <summary>
        /// Here you can specify the name of the plugin.
        /// </summary>
        public override string Name => "BRILEVIO Access Control";

        /// <summary>
        /// Specify the version of the plugin.
        /// </summary>
        public override Version Version => new Version(AssemblyInfo.Version);

        /// <summary>
        /// Left empty so only the numeric Version is shown.
        /// </summary>
        public override string VersionText => "";

        /// <summary>
        /// Specify the 16x16 pixel icon of the plugin. This icon is used within the drop down list in Configuration Client.
        /// </summary>
        public override Image Icon => null;

        /// <summary>
        /// Initialize method
        /// </summary>
        public override void Init()
        {
            // Definitions are rebuilt on each Init, replacing any earlier list rather than
            // appending to it.
            logger.TraceCall("", nameof(Init));

            // Property definitions are fixed for the whole plugin
            // They can however return different sets of Options
            _propertyDefinitions = new List<ACPropertyDefinition> {
                new ACPropertyDefinition(
                    key: "Address",
                    displayName: StringResources.Config_Address,
                    defaultValue: "",
                    defaultValueLocalization: 0,
                    isRequired: false,
                    toolTip: StringResources.Config_ToolTip_Address,
                    propertyType: "StringType",
                    options: new List<ACProperty>()),
                new ACPropertyDefinition(
                    key: "Port",
                    displayName: StringResources.Config_Port,
                    defaultValue: "443",
                    defaultValueLocalization: 0,
                    isRequired: false,
                    toolTip: StringResources.Config_ToolTip_Port,
                    propertyType: "IntType",
                    options: new List<ACProperty> {
                        new ACProperty("IntTypeMinValue", "1"),
                        new ACProperty("IntTypeMaxValue", "65535") 
                        }),
                new ACPropertyDefinition(
                    key: "User",
                    displayName: StringResources.Config_Username,
                    defaultValue: "",
                    defaultValueLocalization: 0,
                    isRequired: false,
                    toolTip: StringResources.Config_ToolTip_UserName,
                    propertyType: "StringType",
                    options: new List<ACProperty>()),
                new ACPropertyDefinition(
                    key: "Pass",
                    displayName: StringResources.Config_Password,
                    defaultValue: "",
                    defaultValueLocalization: 0,
                    isRequired: false,
                    toolTip: StringResources.Config_ToolTip_Password,
                    propertyType: "PasswordStringType",
                    options: new List<ACProperty>())
            };
        }


        /// <summary>
        /// Called when the Access Control Plugin is closing down.
        /// </summary>
        public override void Close()
        {
            logger.TraceCall("", nameof(Close));

            // Clearing empties the shared lists, so collections already handed out by the getters
            // show no entries after Close; _icons is only built at construction, so icons do not
            // come back on a later Init.
            _propertyDefinitions.Clear();
            _categories.Clear();
            _icons.Clear();

        }

        /// <summary>
        /// Returns icons that can be shown besides different units, devices and events.
        /// </summary>
        /// <returns>Collection of ACIconInfo, containing paths to the actual icon files.</returns>
        public override IEnumerable<ACIconInfo> GetIcons()
        {
            // Wrapped read-only so callers cannot add or remove entries; the wrapper is a view
            // over the live list, not a copy.
            return new ReadOnlyCollection<ACIconInfo>(_icons);
        }

        /// <summary>
        /// Returns the collection of (sub)categories that exist for this plugin. 
        /// </summary>
        /// <returns>Collection of ACCategoryInfo, containing an Id, Name, Icon and optionally local and/or Controllers.</returns>
        public override IEnumerable<ACCategoryInfo> GetCategories()
        {
            return new ReadOnlyCollection<ACCategoryInfo>(_categories);
        }

        /// <summary>
        /// Returns the collection of property definitions for this plugin.
        /// </summary>
        /// <returns>Collection of PropertyDefinitions, containing Name, Key, type, DefaultValue etc for each property.</returns>
        public override IEnumerable<ACPropertyDefinition> GetPropertyDefinitions()
        {
            return new ReadOnlyCollection<ACPropertyDefinition>(_propertyDefinitions);
        }

        /// <summary>
        /// Method for validating the current configuration.
        /// </summary>
        /// <param name="properties">
        /// collection of all relevant pairs of PropertyDefinitions and current value for them.
        /// For example PropertyDefinition for Address and actual value (example: "10.1.1.124" for that ac system definition.
        /// </param>
        /// <returns>Returns a combination of success indication (true = valid) and a message.
        /// The message can be either error message or warning message.</returns>
        public override ACPropertyValidationResult ValidateProperties(IEnumerable<ACProperty> properties)
        {
            // Stops at the first empty field and reports only that one, so an administrator sees
            // one error at a time.
            logger.TraceCall("", nameof(ValidateProperties));
           
            foreach (var property in properties)
            {
                ACPropertyDefinition propertyMatch = null;
                // Keys are compared with ordinal, case-sensitive Equals, so "address" is not
                // matched and passes unchecked.
                foreach (var definition in _propertyDefinitions)
                {
                    if (definition.Key.Equals(property.Key))
                    {
                        propertyMatch = definition;
                        break;
                    }
                }

                // Properties without a matching definition are ignored rather than rejected.
                if (propertyMatch != null)
                {
                    switch (property.Key)
                    {
                        // Port is not checked here; its 1 to 65535 range is declared in the
                        // definition options.
                        case "Address":
                        case "User":
                        case "Pass":
                            // Whitespace-only values count as empty, so "   " is rejected just
                            // like "" or null.
                            if (string.IsNullOrWhiteSpace(property.Value))
                            {
                                return new ACPropertyValidationResult(property.Key, propertyMatch.DisplayName + " cannot be empty.");
                            }
                            break;
                    };
                }
            }

            // The parameterless result means the configuration is valid.
            return new ACPropertyValidationResult();
        }

        /// <summary>
        /// Generate a new instance of the IAccessControlSystem, where the plugin indicates which version of the specification is supported.
        /// </summary>
        /// <returns></returns>
        public override ACSystem GenerateAccessControlSystem()
        {
            logger.TraceCall("", nameof(GenerateAccessControlSystem));
            // A new system instance is made on every call; no state is shared between the systems
            // this plugin creates.
            return new DORTEFENSystem();
        }
    }
}
