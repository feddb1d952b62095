/*
 * Talks to the access control server's REST API over HTTPS, logging in with the configured user
 * name and password and sending the session cookie on later calls. Init must run first because it
 * creates the WebClient that every request goes through. GetDevices, GetUsers and GetUsersAvatar
 * each call Connect first, which logs in only when no unexpired cookie is held. GetDevices and
 * GetUsers read the whole JSON body and return its Data list. Session state is shared through
 * _isConnected, _cookie and _connectionTries.
 */
using DORTEFEN.Entitites;
using DORTEFEN.JSON;
using DORTEFEN.Plugin;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using VideoOS.Platform.AccessControl.Plugin;

namespace DORTEFEN.Units
{
    public class ASCClient
    {
        private static readonly ILogger logger = Logger.GetLogger<ASCClient>();

        private ISystem _system;

        private ACConfiguration _configuration;

        private WebClient _webClient;

        private bool _isConnected;

        private Cookie _cookie;

        /// <summary>
        /// Counts failed logins in the current Connect chain; it is reset to 0 after a success or
        /// after the final rethrow.
        /// </summary>
        private int _connectionTries;

        public ASCClient(ISystem system, ACConfiguration configuration)
        {
            _system = system;
            _configuration = configuration;
        }

        private void Connect()
        {
            logger.TraceCall("");
            // Skips the login while the client is marked connected and the cookie's local one-hour
            // expiry has not passed.
            if (_isConnected && _cookie != null && !_cookie.Expired)
                return;

            try
            {
                // The login is a PUT of a JSON object {login, password} taken from the plugin
                // configuration.
                string data = JsonConvert.SerializeObject(new { login = _system.ConfigurationManager.UserName, password = _system.ConfigurationManager.Password });
                HttpWebResponse response = (HttpWebResponse)_webClient.Put("/api/v2/login", data);

                // Keeps the first cookie with either accepted name. If none arrives, _cookie keeps
                // its earlier value, so a null value forces a fresh login on the next call.
                foreach (Cookie c in response.Cookies)
                {
                    if (c.Name == ".MONOAUTH" || c.Name == ".AspNetCore.Cookies")
                    {
                        _cookie = c;
                        // The expiry is set locally to one hour from now, so the client logs in
                        // again after an hour whatever expiry the server sent.
                        _cookie.Expires = DateTime.Now.AddHours(1);
                        break;
                    }
                }
                response.Close();
            }
            catch
            {
                // Retries by recursion: failures 1 to 3 raise the counter to 1, 2 and 3 and call
                // Connect again. A fourth failure finds 3, resets the counter and rethrows, so one
                // call makes at most four login attempts.
                if (_connectionTries == 3)
                {
                    _connectionTries = 0;
                    throw;
                }
                _isConnected = false;
                _connectionTries++; //try one more time
                Connect();
            }

            // Reached after a successful login, including when a nested retry succeeded and
            // returned into the catch above.
            _connectionTries = 0;
            _isConnected = true;
        }

        internal IEnumerable<Device> GetDevices(out Version acVersion)
        {
            Connect();
            // The field list comes from Device's public properties; properties Id and Name, for
            // example, would give "&fields=Id,Name" after the filter.
            var apiFields = ApiFields<Device>();
            // The filter keeps devices whose firmware is marked supported or allowed.
            HttpWebResponse response = this._webClient.Get("/api/v2/devices/?filter={$or:[{IsSupportedFirmware:{$eq:true}},{IsAllowedFirmware:{$eq:true}}]}" + apiFields, this._cookie);
            acVersion = ExtractVersion(response);

            ASCGetDevice getDevice;
            using (var sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                getDevice = JsonConvert.DeserializeObject<ASCGetDevice>(sr.ReadToEnd());
            response.Close();

            return getDevice.Data;
        }

        private static string ApiFields<T>()
        {
            return "&fields=" + string.Join(",", JsonHelper.GetProperties<T>());
        }

        private Version ExtractVersion(HttpWebResponse response)
        {
            var str = response.Headers.Get("AppVersion");
            // An absent or empty header and a string that Version cannot parse both fall back to
            // new Version(), which is 0.0.
            if (string.IsNullOrEmpty(str))
                return new Version();

            Version version;
            if (!Version.TryParse(str, out version))
                return new Version();

            return version;
        }

        internal IEnumerable<User> GetUsers()
        {
            Connect();
            HttpWebResponse response = this._webClient.Get("/api/v2/users", this._cookie);
            
            ASCGetUsers getUsers;
            using (var sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                getUsers = JsonConvert.DeserializeObject<ASCGetUsers>(sr.ReadToEnd());
            response.Close();

            return getUsers.Data;
        }

        /// <summary>
        /// The user's avatar image, fetched with the session cookie; null when it cannot be had.
        /// </summary>
        internal Image GetUsersAvatar(string url, Guid id)
        {
            try
            {
                Connect();
                HttpWebResponse response = this._webClient.Get(url, this._cookie);
                // The bytes are copied to a memory stream that stays open, since Image.FromStream
                // needs its stream alive for the image's lifetime and the response stream is
                // closed next.
                var memory = new MemoryStream();
                using (var stream = response.GetResponseStream())
                    stream.CopyTo(memory);
                response.Close();
                return Image.FromStream(memory);
            }
            catch (Exception ex)
            {
                LogError($"Fail to load avatar of user {id}: {ex.Message}");
                return null;
            }
        }

        internal void Init()
        {
            // Only the address and port come from configuration. No network credential is passed,
            // since later requests carry the login cookie, and version headers are added to each
            // request.
            _webClient = new WebClient(_system.ConfigurationManager.Address, (ushort)_system.ConfigurationManager.Port, insertVersionHeaders: true);
        }

        private void LogInfo(string message)
        {
            MilestoneLogger.LogInfo("ASCClient", message);
        }

        private void LogError(string message)
        {
            MilestoneLogger.LogError("ASCClient", message);
        }
    }
}
