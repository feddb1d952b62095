/*
 * Tests how users fetched from the server become credential holders: their fields and roles,
 * search, and refresh with change and removal notices. Each test connects through the fixture and
 * then waits for a known holder, because Connect waits only for door states. The refresh test
 * edits the site, pushes a fresh user list into the manager and expects notices only for real
 * differences, then checks that a reconnect restores the original holders.
 */
using System.Collections.Generic;
using System.Linq;
using DORTEFEN.Plugin;
using VideoOS.Platform.AccessControl.Plugin;
using Xunit;
using static DORTEFEN.Tests.DeviceServerFixture;

namespace DORTEFEN.Tests
{
    [Collection("DeviceServer")]
    public class CredentialHolderTests
    {
        private readonly DeviceServerFixture _server;

        public CredentialHolderTests(DeviceServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Connect returns once the doors have states, but users arrive separately, so waiting for
        /// one known holder makes the holder queries that follow deterministic.
        /// </summary>
        private static DORTEFENSystem ConnectWithHolders(DeviceServerFixture server)
        {
            var system = server.Connect();
            DeviceServerFixture.Wait(() => system.CredentialHolderManager.GetCredentialHolder(Anna) != null);
            return system;
        }

        [Fact]
        public void Connect_FetchesTheUsersAsCredentialHolders()
        {
            var system = ConnectWithHolders(_server);

            var anna = system.CredentialHolderManager.GetCredentialHolder(Anna);
            Assert.Equal("Smith, Anna", anna.Name);
            Assert.Equal(new[] { "Admin" }, anna.CredentialHolderRoles);
            // Properties come in a fixed order, and several zones are joined with a comma and a
            // space.
            Assert.Equal(new[]
            {
                "Company Id=Acme", "Phone Number=+420 111 222 333", "E-Mail=anna.smith@example.com", "Card Id=0012345678",
                "Code Id=1234", "Group Id=Staff", "Zone Id=Lobby, Garage", "License Plate Id=1AB2345"
            }, anna.Properties.Select(p => $"{p.Key}={p.Value}"));
            Assert.Equal(16, anna.Image.Width);
            var peter = system.CredentialHolderManager.GetCredentialHolder(Peter);
            Assert.Equal(new[] { "User" }, peter.CredentialHolderRoles);
            // Missing fields become N/A instead of being dropped, so this holder still has seven
            // properties.
            Assert.Equal(new[] { "Globex", "N/A", "N/A", "N/A", "N/A", "N/A", "N/A" }, peter.Properties.Select(p => p.Value));
            // A holder without a picture has a null image.
            Assert.Null(peter.Image);
            // This user from the site produces no holder.
            Assert.Null(system.CredentialHolderManager.GetCredentialHolder(Eva));
            system.ConnectionManager.Disconnect();
        }

        [Fact]
        public void Search_MatchesEveryTermAndKeepsTheLimit()
        {
            var system = ConnectWithHolders(_server);
            var holders = system.CredentialHolderManager;

            // Terms are split on spaces or commas and matched case-insensitively, and every term
            // must match.
            Assert.Equal(new[] { Anna }, holders.SearchCredentialHolders("anna SMITH", 10).Results.Select(r => r.Id));
            Assert.Equal(new[] { Anna }, holders.SearchCredentialHolders("smith,anna", 10).Results.Select(r => r.Id));
            // One term that doesn't match rules the holder out.
            Assert.Empty(holders.SearchCredentialHolders("anna doe", 10).Results);
            // An empty search matches every holder. With three holders and a limit of three,
            // nothing more remains, and the ids are sorted because the result order isn't fixed.
            var all = holders.SearchCredentialHolders("", 3);
            Assert.Equal(new[] { Anna, John, Peter }, all.Results.Select(r => r.Id).OrderBy(id => id == Anna ? 0 : id == John ? 1 : 2));
            Assert.False(all.MoreResultsAvailable);
            // A limit of two on three holders returns two results and flags that more are
            // available.
            var limited = holders.SearchCredentialHolders("", 2);
            Assert.Equal(2, limited.Results.Length);
            Assert.True(limited.MoreResultsAvailable);
            Assert.Equal(new[] { "User" }, holders.SearchCredentialHolders("doe", 1).Results.Single().CredentialHolderRoles);
            system.ConnectionManager.Disconnect();
        }

        [Fact]
        public void Refresh_FiresChangesAndRemovalsAndReconnectRestoresTheHolders()
        {
            var system = ConnectWithHolders(_server);
            var manager = ((ISystem)system).CredentialHolderManager;
            var changed = new List<ACCredentialHolder>();
            var invalidated = new List<string>();
            // Both handlers collect everything fired, so the counts below show how many notices
            // each update produced.
            manager.CredentialHoldersChanged += holders => changed.AddRange(holders);
            manager.CredentialHoldersInvalidated += ids => invalidated.AddRange(ids);
            try
            {
                using (_server.EditSite(site =>
                {
                    // Renames the second user and removes the fourth, only for the duration of
                    // this using block.
                    site["users"][1]["Name"] = "Doe, Johnny";
                    site["users"][3].Remove();
                }))
                {
                    // Feeding the server's current list straight into UpdateUsers makes the
                    // notices happen within this call.
                    manager.UpdateUsers(system.ASCClient.GetUsers());
                    // Only the renamed holder is reported as changed, and only the removed one as
                    // invalidated.
                    Assert.Equal(new[] { "Doe, Johnny" }, changed.Select(h => h.Name));
                    Assert.Equal(new[] { Peter }, invalidated);
                    Assert.Equal("Doe, Johnny", manager.GetCredentialHolder(John).Name);
                    Assert.Null(manager.GetCredentialHolder(Peter));

                    // A second update with the same list fires nothing new, so notices come only
                    // from real differences.
                    manager.UpdateUsers(system.ASCClient.GetUsers());
                    Assert.Single(changed);
                    Assert.Single(invalidated);
                }

                // Reconnecting after the site is restored brings back the original name and the
                // removed holder.
                system.ConnectionManager.Disconnect();
                system.ConnectionManager.Connect();
                DeviceServerFixture.Wait(() => manager.GetCredentialHolder(Peter) != null);
                Assert.Equal("Doe, John", manager.GetCredentialHolder(John).Name);
                Assert.Equal("Smith, Anna", manager.GetCredentialHolder(Anna).Name);
            }
            finally
            {
                system.ConnectionManager.Disconnect();
            }
        }
    }
}
