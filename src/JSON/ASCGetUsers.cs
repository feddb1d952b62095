/*
 * ASCClient.GetUsers deserializes the users response into this shape and returns only its Data
 * list.
 */
using DORTEFEN.Entitites;
using System.Collections.Generic;

namespace DORTEFEN.JSON
{
    public class ASCGetUsers
    {
        public int Count { get; set; }

        public List<User> Data { get; set; }
    }
}
