/*
 * Lists the names of a type's public instance properties; ASCClient joins them into the fields=
 * query so the request names exactly the members of T.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DORTEFEN.JSON
{
    internal static class JsonHelper
    {
        public static IEnumerable<string> GetProperties<T>()
        {
            return typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public).Select(x => x.Name);
        }
    }
}
