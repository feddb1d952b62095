/*
 * UTF-8 body helpers for WebClient: one writes a request body and the other reads a whole response
 * body, and each closes the stream it opened.
 */
using System.IO;
using System.Net;
using System.Text;

namespace DORTEFEN.Units
{
    internal static class WebClientExtensions
    {
        public static void SetRequestBody(this WebRequest request, string body)
        {
            // A null or empty body opens no request stream, so nothing is written.
            if (string.IsNullOrEmpty(body))
                return;
            Stream requestStream = request.GetRequestStream();
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                requestStream.Write(bytes, 0, bytes.Length);
            }
            finally
            {
                // Closing the request stream completes the body before GetResponse is called.
                requestStream.Close();
            }
        }

        public static string GetBody(this WebResponse response)
        {
            Stream responseStream = response.GetResponseStream();
            // With no response stream the result is null rather than an empty string.
            if (responseStream == null)
                return null;
            try
            {
                return new StreamReader(responseStream, Encoding.UTF8).ReadToEnd();
            }
            finally
            {
                responseStream.Close();
            }
        }
    }
}
