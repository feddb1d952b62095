/*
 * Payload of a log subscription: the unsigned 64-bit id that the subscription is known by.
 */
namespace DORTEFEN.JSON.NHIPGetLogSubscribe
{
    internal class Result
    {
        public ulong Id { get; set; }
    }
}
