/*
 * Reply shape for access point configuration: on success it lists access points, each with a
 * numeric id and an enabled flag; Success and Error come from HIPResult.
 */
using System.Collections.Generic;

namespace DORTEFEN.JSON
{
    internal class HIPApConfig : HIPResult
    {
        public ResultData Result { get; set; }

        internal class ResultData
        {
            public List<ApConfigData> AccessPoints { get; set; }
        }

        internal class ApConfigData
        {
            public int Id { get; set; }

            public bool Enabled { get; set; }
        }
    }
}
