/*
 * Unit tests that initialize the access-control plugin definition, check its registration
 * identity, its property and icon descriptions, and its settings validation. Each test builds its
 * own definition, so no state is shared between tests.
 */
using System.Collections.Generic;
using System.Linq;
using DORTEFEN;
using DORTEFEN.Plugin;
using VideoOS.Platform.AccessControl.Plugin;
using Xunit;

namespace DORTEFEN.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Initializes the definition first and then the plugin it exposes; Single throws unless
        /// exactly one plugin is registered, so the helper also checks that count.
        /// </summary>
        private static ACPlugin InitPlugin()
        {
            var definition = new HIP2NACPluginDefinition();
            definition.Init();
            var plugin = definition.ACPlugins.Single();
            plugin.Init();
            return plugin;
        }

        [Fact]
        public void Registration_InitGivesOnePluginAndCloseEmptiesTheList()
        {
            var definition = new HIP2NACPluginDefinition();
            definition.Init();

            var plugin = Assert.IsType<DORTEFENPlugin>(definition.ACPlugins.Single());
            Assert.Equal("794d7819-1e56-496b-9ac3-a70049ed659e", definition.Id.ToString());
            Assert.Equal("BRILEVIO Access Control", definition.Name);
            Assert.Equal("BRILEVIO BRIMETRO a.s.", definition.Manufacturer);
            Assert.Equal("1.5.0.105", definition.VersionString);
            Assert.Equal("e54e6dc0-ea1a-4f3c-a7f8-bbfbc4eac823", plugin.Id.ToString());

            // After Close the definition must expose no plugins, so Init and Close have to be
            // called in that order.
            definition.Close();
            Assert.Empty(definition.ACPlugins);
        }

        [Fact]
        public void Description_PropertyDefinitionsAndIcons()
        {
            var plugin = InitPlugin();

            var definitions = plugin.GetPropertyDefinitions().ToArray();
            Assert.Equal(new[] { "Address", "Port", "User", "Pass" }, definitions.Select(d => d.Key));
            Assert.Equal(new[] { "Address", "Port", "Username", "Password" }, definitions.Select(d => d.DisplayName));
            // Index 1 is Port because the line above fixes the key order.
            var port = definitions[1];
            Assert.Equal("443", port.DefaultValue);
            // The two option values give the accepted port range, 1 to 65535.
            Assert.Equal(new[] { "1", "65535" }, port.Options.Select(o => o.Value));

            var icon = plugin.GetIcons().Single();
            Assert.Equal("DoorClosedWithoutSensor", icon.Key);
            Assert.Equal(new[] { 8, 16, 24, 32, 48, 64 }, icon.Icons.Select(i => i.Width));
        }

        [Fact]
        public void Validation_RefusesBlankValuesAndPassesAFullSet()
        {
            var plugin = InitPlugin();
            var full = Settings("127.0.0.1", "443", "admin", "secret");

            Assert.True(plugin.ValidateProperties(full).IsValid);

            // Whitespace-only text counts as blank, not just the empty string.
            var blankUser = plugin.ValidateProperties(Settings("127.0.0.1", "443", "  ", "secret"));
            Assert.False(blankUser.IsValid);
            Assert.Equal("Username cannot be empty.", blankUser.Message);
            // All of address, username and password are blank here, yet only the address message
            // is returned, so the first failing field in order wins.
            Assert.Equal("Address cannot be empty.", plugin.ValidateProperties(Settings("", "443", "", "")).Message);
            // A null password is rejected with the same message as a blank one.
            Assert.Equal("Password cannot be empty.", plugin.ValidateProperties(Settings("a", "443", "b", null)).Message);
        }

        /// <summary>
        /// Builds a settings list with the same keys that GetPropertyDefinitions reports; a null
        /// argument is passed through unchanged.
        /// </summary>
        internal static List<ACProperty> Settings(string address, string port, string user, string pass)
        {
            return new List<ACProperty>
            {
                new ACProperty("Address", address),
                new ACProperty("Port", port),
                new ACProperty("User", user),
                new ACProperty("Pass", pass)
            };
        }
    }
}
