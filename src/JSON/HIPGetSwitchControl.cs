/*
 * Switch control reply: only whether the call succeeded and, if it did not, its error.
 */
namespace DORTEFEN.JSON
{
    internal class HIPGetSwitchControl
    {
        public bool Success { get; set; }

        public HIPErrorResult Error { get; set; }
    }
}
