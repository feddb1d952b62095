using System;
using System.Text;

namespace DORTEFEN.Common
{
    /// <summary>
    /// The access server hands the device passwords out encoded, as Base64 of the UTF-8 text.
    /// </summary>
    static class Magic
    {
        public static string Decrypt(string text)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(text ?? ""));
        }
    }
}
