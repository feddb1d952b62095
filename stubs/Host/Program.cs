// Stand-in for the video-management host, and the program's start: it loads the plug-in as the
// host does, prints what the plug-in fires, and lets a person drive it with typed commands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DORTEFEN;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.Plugin;

namespace Host
{
    static class Program
    {
        static ACConfiguration _fetched;
        static ACConfiguration _applied;
        static readonly ManualResetEvent FetchEnded = new ManualResetEvent(true);

        static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: mono Host.exe ADDRESS PORT USER PASS");
                return 2;
            }

            var definition = new HIP2NACPluginDefinition();
            definition.Init();
            Console.WriteLine($"Definition: {definition.Name}, {definition.Manufacturer}, version {definition.VersionString}");
            var plugin = definition.ACPlugins.Single();
            plugin.Init();
            foreach (var property in plugin.GetPropertyDefinitions())
                Console.WriteLine($"Property {property.Key}: {property.DisplayName}, default '{property.DefaultValue}'");
            foreach (var icon in plugin.GetIcons())
                Console.WriteLine($"Icon {icon.Key}: {string.Join(", ", icon.Icons.Select(i => $"{i.Width}x{i.Height}"))}");

            // The four properties come straight from the command line in this order, where the
            // host would take them from what an administrator enters.
            var settings = new[] { "Address", "Port", "User", "Pass" }.Select((key, i) => new ACProperty(key, args[i])).ToList();
            var validation = plugin.ValidateProperties(settings);
            Console.WriteLine(validation.IsValid ? "Settings valid" : $"Settings refused: {validation.Message}");
            if (!validation.IsValid)
                return 1;

            var system = plugin.GenerateAccessControlSystem();
            system.Init(null);
            system.SetProperties(settings);
            foreach (var command in system.ExternalCommands)
                Console.WriteLine($"External command {command.DisplayName}: {command.UriToCall}");
            Listen(system);

            Console.WriteLine("Commands: fetch, cancel, apply, connect, disconnect, states, command UNIT CMD, search TEXT [LIMIT], holder ID, close");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                try
                {
                    if (Run(system, words))
                        continue;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed: {ex}");
                    continue;
                }
                break;
            }
            FetchEnded.WaitOne(TimeSpan.FromSeconds(60));
            system.Close();
            plugin.Close();
            definition.Close();
            Console.WriteLine("Closed");
            return 0;
        }

        /// <summary>Runs one typed command; false when the host is to close.</summary>
        static bool Run(ACSystem system, string[] words)
        {
            // A fetch runs on while cancel can be typed; every other command waits for it to end.
            if (words[0] != "fetch" && words[0] != "cancel")
                FetchEnded.WaitOne(TimeSpan.FromSeconds(60));
            switch (words[0])
            {
                case "fetch":
                    FetchEnded.Reset();
                    system.ConfigurationManager.StartFetchConfiguration();
                    break;
                case "cancel":
                    system.ConfigurationManager.CancelFetchConfiguration();
                    break;
                case "apply":
                    system.ConfigurationManager.ApplyConfiguration(_fetched);
                    _applied = _fetched;
                    Console.WriteLine(_applied == null ? "Applied no configuration" : "Applied");
                    break;
                case "connect":
                    system.ConnectionManager.Connect();
                    break;
                case "disconnect":
                    system.ConnectionManager.Disconnect();
                    break;
                case "states":
                    var ids = _applied?.ACElements.Where(e => e is ACUnit || e is ACServer).Select(e => e.Id) ?? new string[0];
                    foreach (var state in system.StateManager.GetStates(ids))
                        Print("State", state);
                    break;
                case "command" when words.Length == 3:
                    var result = system.CommandManager.ExecuteCommand(words[1], words[2]);
                    Console.WriteLine(result.Executed ? "Command executed" : $"Command refused: {result.ErrorMessage}");
                    break;
                case "search":
                    var terms = words.Skip(1).ToList();
                    var limit = 10;
                    if (terms.Count > 1 && int.TryParse(terms.Last(), out limit))
                        terms.RemoveAt(terms.Count - 1);
                    else
                        limit = 10;
                    var found = system.CredentialHolderManager.SearchCredentialHolders(string.Join(" ", terms), limit);
                    foreach (var holder in found.Results)
                        Console.WriteLine($"Found {holder.Id}: {holder.Name} ({string.Join(", ", holder.CredentialHolderRoles)})");
                    Console.WriteLine($"{found.Results.Length} found{(found.MoreResultsAvailable ? ", more available" : "")}");
                    break;
                case "holder" when words.Length == 2:
                    var credentialHolder = system.CredentialHolderManager.GetCredentialHolder(words[1]);
                    if (credentialHolder == null)
                        Console.WriteLine("No such credential holder");
                    else
                        Print(credentialHolder);
                    break;
                case "close":
                    return false;
                default:
                    Console.WriteLine("Unknown command");
                    break;
            }
            return true;
        }

        static void Listen(ACSystem system)
        {
            system.ConfigurationManager.FetchConfigurationStatusChanged += (sender, e) =>
            {
                if (e.Configuration != null)
                {
                    _fetched = e.Configuration;
                    Console.WriteLine($"Fetched configuration of {e.Configuration.ACElements.Count()} elements:");
                    foreach (var element in e.Configuration.ACElements)
                        Console.WriteLine($"  {element.Id}: {element.Name} [{Describe(element)}]");
                    FetchEnded.Set();
                }
                else if (e.ErrorMessage != null)
                {
                    Console.WriteLine($"Fetch failed: {e.ErrorMessage}");
                    FetchEnded.Set();
                }
                else
                    Console.WriteLine($"Fetch progress {e.Progress:0.##} {e.Message}");
            };
            system.StateManager.StatesChanged += states =>
            {
                foreach (var state in states)
                    Print("States changed", state);
            };
            system.EventManager.EventsOccurred += events =>
            {
                foreach (var e in events)
                    Console.WriteLine($"Event {e.EventTypeId} on {e.SourceId}: {e.Message}; details '{e.Details}'; holders [{string.Join(", ", e.CredentialHolderIds)}]; properties [{string.Join(", ", e.Properties.Select(p => $"{p.Key}={p.Value}"))}]");
            };
            system.CredentialHolderManager.CredentialHoldersChanged += holders =>
            {
                foreach (var holder in holders)
                    Print(holder, "Credential holder changed: ");
            };
            system.CredentialHolderManager.CredentialHoldersInvalidated += ids =>
                Console.WriteLine($"Credential holders invalidated: {string.Join(", ", ids)}");
        }

        static string Describe(ACElement element)
        {
            switch (element)
            {
                case ACUnit unit:
                    return $"unit {unit.InstanceTypeId}, parent {unit.ParentInstanceId ?? "-"}, excluded commands: {string.Join(" ", unit.ExcludedCommandTypeIds)}; "
                        + string.Join(", ", unit.Properties.Select(p => $"{p.Key}={p.Value}"));
                case ACServer server:
                    return $"server {server.InstanceTypeId}";
                default:
                    return element.GetType().Name;
            }
        }

        static void Print(string what, ACState state)
        {
            Console.WriteLine($"{what} {state.OperationableInstanceId}: {string.Join(", ", state.StateTypeIds)} (icon {state.IconKey})");
        }

        static void Print(ACCredentialHolder holder, string prefix = "")
        {
            Console.WriteLine($"{prefix}{holder.Id}: {holder.Name}, roles {string.Join(", ", holder.CredentialHolderRoles)}, avatar {(holder.Image == null ? "none" : $"{holder.Image.Width}x{holder.Image.Height}")}");
            foreach (var property in holder.Properties)
                Console.WriteLine($"  {property.Key}: {property.Value}");
        }
    }
}
