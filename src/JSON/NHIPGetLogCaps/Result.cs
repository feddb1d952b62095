/*
 * Names of the events an intercom reports it can log.
 */
using System.Collections.Generic;

namespace DORTEFEN.JSON.NHIPGetLogCaps
{
    internal class Result
    {
        public List<string> Events { get; set; }
    }
}
