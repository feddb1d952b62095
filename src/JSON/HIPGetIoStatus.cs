/*
 * Input/output status reply listing each port by its name string with a boolean state; Success and
 * Error are inherited from HIPResult.
 */
using System.Collections.Generic;

namespace DORTEFEN.JSON
{
    internal class HIPGetIoStatus : HIPResult
    {
        public ResultData Result { get; set; }

        internal class ResultData
        {
            public List<PortData> Ports { get; set; }
        }

        internal class PortData
        {
            public string Port { get; set; }

            public bool State { get; set; }
        }
    }
}
