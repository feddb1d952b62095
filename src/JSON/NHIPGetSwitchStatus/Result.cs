/*
 * Payload of the switch status reply: a list of Switch entries.
 */
using System.Collections.Generic;

namespace DORTEFEN.JSON.NHIPGetSwitchStatus
{
    internal class Result
    {
        public List<Switch> Switches { get; set; }
    }
}
