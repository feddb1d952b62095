/*
 * ASCClient.GetDevices deserializes the devices response into this shape and returns only its Data
 * list.
 */
using DORTEFEN.Entitites;
using System.Collections.Generic;

namespace DORTEFEN.JSON
{
    public class ASCGetDevice
    {
        public int MaxResults { get; set; }

        public int StartAt { get; set; }

        public int Total { get; set; }

        public List<Device> Data { get; set; }
    }
}
