/*
 * Runs the stub device server as a child process for the whole test collection and gives the tests
 * helpers around it. The constructor finds the solution root and copies the site file to a temp
 * path with the server port and every device port raised by 1000. It then starts the server on
 * that copy and waits until each awaited port accepts connections. Tests can edit the copy, pause
 * the process, raise device events over HTTPS, and build, fetch and connect plug-in systems; Wait
 * polls a condition until a timeout. Dispose kills the process and deletes the copy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DORTEFEN.Plugin;
using Newtonsoft.Json.Linq;
using VideoOS.Platform.AccessControl.Plugin;
using Xunit;

namespace DORTEFEN.Tests
{
    /// <summary>
    /// Starts stubs/DeviceServer on a copy of its site file, with every port moved up by 1000.
    /// </summary>
    public sealed class DeviceServerFixture : IDisposable
    {
        /// <summary>Users of site.json.</summary>
        public const string Anna = "b21afb03-ba05-4daf-b2d0-15d982773abc", John = "7a42279a-9318-44ae-95a9-d9ccf7a2a559",
            Eva = "5ab25e06-23f7-4a76-9a7e-50a97ed1c9d6", Peter = "14139159-29af-4d12-9c77-7b49a9ea9af0";

        private readonly Process _process;
        /// <summary>
        /// Holds the shifted site text, which is the baseline that EditSite starts from and
        /// restores.
        /// </summary>
        private readonly string _original;

        public DeviceServerFixture()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output directory until the solution file appears. If it never
            // does, GetDirectoryName finally returns null and Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "DORTEFEN.sln")))
                root = Path.GetDirectoryName(root);
            var site = JObject.Parse(File.ReadAllText(Path.Combine(root, "stubs", "DeviceServer", "site.json")));
            // The shift gives, for example, site port 44301 becoming 45301; the server port moves
            // the same way and is kept in ServerPort.
            site["server"]["port"] = ServerPort = (int)site["server"]["port"] + 1000;
            foreach (var device in site["devices"])
                device["Port"] = (int)device["Port"] + 1000;
            // A GUID in the name gives each fixture its own file.
            SitePath = Path.Combine(Path.GetTempPath(), $"dortefen-site-{Guid.NewGuid():N}.json");
            File.WriteAllText(SitePath, _original = site.ToString());

            var server = Path.Combine(root, "stubs", "DeviceServer", "bin", "Debug", "net10.0", "DeviceServer.dll");
            // Standard output is redirected and read asynchronously, which keeps the child from
            // blocking on a full pipe.
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" \"{SitePath}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            _process.BeginOutputReadLine();
            // Only devices without an Offline entry are awaited, plus the server port.
            var ports = site["devices"].Where(d => d["Offline"] == null).Select(d => (int)d["Port"]).Concat(new[] { ServerPort });
            // Startup gets 60 seconds instead of Wait's default 20.
            Wait(() => ports.All(Listening), TimeSpan.FromSeconds(60));
        }

        public int ServerPort { get; }
        public string SitePath { get; }

        /// <summary>Changes the site file; disposing the result puts it back.</summary>
        public IDisposable EditSite(Action<JObject> edit)
        {
            // Each edit starts from the original text, so edits never stack; a nested edit
            // replaces the outer one instead of adding to it.
            var site = JObject.Parse(_original);
            edit(site);
            File.WriteAllText(SitePath, site.ToString());
            // Disposal writes the original text back, whatever other edits happened in the
            // meantime.
            return new Restore(() => File.WriteAllText(SitePath, _original));
        }

        /// <summary>Stops the stand-in until the result is disposed, so requests wait for their answers.</summary>
        public IDisposable Pause()
        {
            // Sends SIGSTOP through the kill command, so the process keeps its sockets but answers
            // nothing until the SIGCONT sent on disposal.
            Process.Start("kill", $"-STOP {_process.Id}").WaitForExit();
            return new Restore(() => Process.Start("kill", $"-CONT {_process.Id}").WaitForExit());
        }

        /// <summary>Makes the intercom of the given site port raise an event.</summary>
        public void Raise(int sitePort, string name, object parameters)
        {
            // Callers pass the port written in site.json, and the 1000 shift is added here to
            // match the copy.
            var request = Request($"https://127.0.0.1:{sitePort + 1000}/stub/events");
            request.Method = "POST";
            using (var writer = new StreamWriter(request.GetRequestStream()))
                writer.Write(new JObject { ["event"] = name, ["params"] = JObject.FromObject(parameters) }.ToString());
            // Closing the response frees the connection; an error status makes GetResponse throw a
            // WebException, which fails the test.
            request.GetResponse().Close();
        }

        /// <summary>A request of the tests' own that takes the stand-in's self-signed certificate.</summary>
        public static HttpWebRequest Request(string address)
        {
            var request = (HttpWebRequest)WebRequest.Create(address);
            // The callback is set on this request alone and leaves ServicePointManager's global
            // callback unset, which ConfigurationTests checks.
            request.ServerCertificateValidationCallback = (s, c, ch, e) => true;
            return request;
        }

        /// <summary>The plug-in's system as the host makes it: settings set, nothing fetched yet.</summary>
        public DORTEFENSystem CreateSystem(string password = "admin")
        {
            // Goes through the plug-in definition the way the host does and takes its single
            // plug-in.
            var definition = new HIP2NACPluginDefinition();
            definition.Init();
            var plugin = definition.ACPlugins.Single();
            plugin.Init();
            var system = (DORTEFENSystem)plugin.GenerateAccessControlSystem();
            system.Init(null);
            // Points the system at the loopback address on the shifted server port with user
            // admin; the password can be overridden to make the login fail.
            system.SetProperties(PluginTests.Settings("127.0.0.1", ServerPort.ToString(), "admin", password));
            return system;
        }

        /// <summary>Fetches the configuration and gives every status the fetch reported.</summary>
        public static List<ACFetchConfigurationStatusChangedEventArgs> Fetch(ACSystem system, bool cancel = false)
        {
            // A blocking collection lets this thread take statuses fired from other threads.
            var statuses = new BlockingCollection<ACFetchConfigurationStatusChangedEventArgs>();
            system.ConfigurationManager.FetchConfigurationStatusChanged += (sender, e) => statuses.Add(e);
            system.ConfigurationManager.StartFetchConfiguration();
            // The cancel follows the start at once, before any status is taken.
            if (cancel)
                system.ConfigurationManager.CancelFetchConfiguration();
            var result = new List<ACFetchConfigurationStatusChangedEventArgs>();
            // Collects until a status carries a configuration or an error. If 30 seconds pass with
            // no new status, it returns what it has without failing.
            while (statuses.TryTake(out var status, TimeSpan.FromSeconds(30)))
            {
                result.Add(status);
                if (status.Configuration != null || status.ErrorMessage != null)
                    break;
            }
            return result;
        }

        /// <summary>Fetches, applies and connects, and waits until every door has a state.</summary>
        public DORTEFENSystem Connect(ConcurrentQueue<ACState> states = null, ConcurrentQueue<ACEvent> events = null)
        {
            var system = CreateSystem();
            var configuration = Fetch(system).Last().Configuration;
            var doors = new ConcurrentDictionary<string, ACState>();
            // The handler is attached before apply and connect so that no early state is missed.
            system.StateManager.StatesChanged += changed =>
            {
                foreach (var state in changed)
                {
                    // Keeps the latest state per instance; only the set of keys is used below.
                    doors[state.OperationableInstanceId] = state;
                    states?.Enqueue(state);
                }
            };
            if (events != null)
                system.EventManager.EventsOccurred += fired => fired.ToList().ForEach(events.Enqueue);
            system.ConfigurationManager.ApplyConfiguration(configuration);
            system.ConnectionManager.Connect();
            // Returns once each of the four doors has fired at least one state; access points and
            // the server are not awaited.
            Wait(() => new[] { "_D54-0001", "_D54-0002", "_D54-0003", "_D54-0005" }.All(doors.ContainsKey));
            return system;
        }

        public static void Wait(Func<bool> condition, TimeSpan? timeout = null)
        {
            // The default timeout is 20 seconds.
            var end = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(20));
            while (!condition())
            {
                // The assertion fails only when a false check comes after the deadline, so a
                // condition that turns true on the last check still passes.
                Assert.True(DateTime.UtcNow < end, "Timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Returns true once a TCP connect to loopback succeeds; a refused port throws
        /// SocketException and counts as not listening.
        /// </summary>
        private static bool Listening(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Kills the server without waiting for it to exit, then deletes the temp site copy.
            _process.Kill();
            File.Delete(SitePath);
        }

        /// <summary>
        /// Runs the given action on Dispose, which lets EditSite and Pause be undone with a using
        /// block.
        /// </summary>
        private sealed class Restore : IDisposable
        {
            private readonly Action _restore;

            public Restore(Action restore)
            {
                _restore = restore;
            }

            public void Dispose()
            {
                _restore();
            }
        }
    }

    /// <summary>
    /// Binds the collection name to this fixture, so every class marked DeviceServer shares one
    /// server process.
    /// </summary>
    [CollectionDefinition("DeviceServer")]
    public class DeviceServerCollection : ICollectionFixture<DeviceServerFixture>
    {
    }
}
