/*
 * Base reply shape: Success says whether the call worked, and Error holds the failure details.
 */
namespace DORTEFEN.JSON
{
    internal class HIPResult
    {
        public bool Success { get; set; }

        public HIPErrorResult Error { get; set; }
    }
}
