/*
 * Access point status reply: a success flag, an error for a failed call, and on success the lock
 * state of each listed access point by id. It declares Success and Error itself rather than
 * deriving from HIPResult.
 */
using System.Collections.Generic;

namespace DORTEFEN.JSON
{
    internal class HIPGetApStatus
    {
        public bool Success { get; set; }

        public HIPErrorResult Error { get; set; }

        public HIPGetApStatusResult Result { get; set; }

        public class HIPGetApStatusResult
        {
            public List<HIPGetApStatusAccessPoint> AccessPoints { get; set; }
        }

        public class HIPGetApStatusAccessPoint
        {
            public int Id { get; set; }

            public bool Locked { get; set; }
        }
    }
}
