/*
 * Door configuration reply: each door names the switch number driving its lock, the input port of
 * its sensor and whether that input is inverted. Success and Error come from HIPResult, and Result
 * holds the payload.
 */
using System.Collections.Generic;

namespace DORTEFEN.JSON
{
    internal class HIPDoorConfig : HIPResult
    {
        public ResultData Result { get; set; }

        internal class ResultData
        {
            public List<Door> Doors { get; set; }
        }

        internal class Door
        {
            public LockConfig Lock { get; set; }
            public SensorConfig Sensor { get; set; }
        }

        internal class LockConfig
        {
            public int Switch { get; set; }
        }

        internal class SensorConfig
        {
            public string InputPort { get; set; }
            public bool Inverted { get; set; }
        }
    }
}
