/*
 * Error object of a failed reply; ToString shows the numeric code, so code 5 with description
 * "text" gives "Error 5: text".
 */
namespace DORTEFEN.JSON
{
    internal class HIPErrorResult
    {
        public HIPErrorCode Code { get; set; }

        public string Description { get; set; }

        public override string ToString()
        {
            return string.Format("Error {0}: {1}", (int)Code, Description);
        }
    }
}
