/*
 * Thin HTTPS helper over HttpWebRequest for one host and port. Each call builds a fresh request
 * with a JSON content type, optional credentials, optional version headers and a per-request
 * certificate callback. Raw Get, Post and Put return the open response for the caller to close.
 * The generic overloads serialize the payload with Newtonsoft, read the body as UTF-8, deserialize
 * it and close the response themselves. Non-success HTTP statuses surface as a WebException from
 * GetResponse.
 */
using DORTEFEN.Plugin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using VideoOS.Platform.AccessControl.Plugin;

namespace DORTEFEN.Units
{
    internal class WebClient
    {
        private static readonly ILogger logger = Logger.GetLogger<WebClient>();

        private readonly string _address;

        private readonly ushort _port;

        private readonly NetworkCredential _networkCredential;

        private readonly bool _insertVersionHeaders;

        public WebClient(string address, ushort port, NetworkCredential networkCredential = null, bool insertVersionHeaders = false)
        {
            _address = address;
            _port = port;
            _networkCredential = networkCredential;
            _insertVersionHeaders = insertVersionHeaders;

            // Sets the TLS versions for the whole process each time a client is built, not just
            // for this instance.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        public HttpWebResponse Get(string endpoint, Cookie cookie)
        {
            if (!endpoint.Contains("log/pull"))
            {
                logger.Debug("Send GET to [" + _address + "] " + endpoint);
            }

            HttpWebRequest request = this.CreateRequest(endpoint, "GET");
            // The cookie goes into the fresh container that CreateRequest made, so only this one
            // cookie is sent.
            if (cookie != null)
                request.CookieContainer.Add(cookie);
            return (HttpWebResponse)request.GetResponse();
        }

        public T Get<T>(string endpoint, Cookie cookie = null)
        {
            HttpWebResponse response = Get(endpoint, cookie);
            T result = JsonConvert.DeserializeObject<T>(response.GetBody());
            response.Close();
            return result;
        }

        public T Get<T>(string endpoint, params object[] parameters)
        {
            // Formats the endpoint first, so "/api/x/{0}" with 5 becomes "/api/x/5". The cast
            // binds the call to the cookie overload rather than back to this params one, and no
            // cookie is sent.
            return Get<T>(string.Format(endpoint, parameters), (Cookie)null);
        }

        public WebResponse Post(string endpoint, string payload)
        {
            logger.Debug("Send POST to [" + _address + "] " + endpoint);
            HttpWebRequest request = this.CreateRequest(endpoint, "POST");
            request.SetRequestBody(payload);
            // The caller owns the returned response and must close it.
            return request.GetResponse();
        }

        public JArray PostRaw(string endpoint, string payload)
        {
            WebResponse response = Post(endpoint, payload);
            // The body must be a top-level JSON array; any other shape fails the JArray cast.
            JArray result = (JArray)JsonConvert.DeserializeObject(response.GetBody());
            response.Close();
            return result;
        }

        public T Post<T>(string endpoint, object payload)
        {
            // Any object serializes here; an HIPDbGet with Path "a", for example, becomes
            // {"path":"a","command":"db.get"}.
            string requestPayload = JsonConvert.SerializeObject(payload);
            WebResponse response = Post(endpoint, requestPayload);
            T result = JsonConvert.DeserializeObject<T>(response.GetBody());
            response.Close();
            return result;
        }

        public WebResponse Put(string endpoint, string payload)
        {
            logger.Debug("Send PUT to [" + _address + "] " + endpoint);
            HttpWebRequest request = this.CreateRequest(endpoint, "PUT");
            request.SetRequestBody(payload);
            return request.GetResponse();
        }

        private HttpWebRequest CreateRequest(string endpoint, string method)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.GetEndpointAddress(endpoint));
            if (_networkCredential != null)
            {
                request.Credentials = _networkCredential;
            }
            // The server and the intercoms present their own self-signed certificates; they are
            // accepted on this client's requests only, not for the whole process.
            request.ServerCertificateValidationCallback = (s, c, ch, e) => true;
            // A container must be set for the response's Cookies collection to be filled, and
            // Connect relies on that collection to find the session cookie.
            request.CookieContainer = new CookieContainer();
            request.ContentType = "application/json";
            request.Method = method;
            if (_insertVersionHeaders)
            {
                // When the event server version is unknown, the null-conditional operator gives a
                // null header value.
                request.Headers.Add(CustomHttpVersionHeaders.MilestoneVersion, ACUtil.EventServerVersion?.ToString());
                request.Headers.Add(CustomHttpVersionHeaders.PluginVersion, AssemblyInfo.Version);
            }
            return request;
        }

        private Uri GetEndpointAddress(string endpoint)
        {
            return new Uri(Uri.EscapeUriString(string.Format("https://{0}:{1}{2}", this._address, this._port, endpoint)));
        }
    }
}
