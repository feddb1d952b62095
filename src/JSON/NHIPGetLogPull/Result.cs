/*
 * Payload of a log pull: the list of events returned by that pull.
 */
using System.Collections.Generic;

namespace DORTEFEN.JSON.NHIPGetLogPull
{
    internal class Result
    {
        public List<Event> Events { get; set; }
    }
}
