/*
 * Finger event: carries no fields beyond those of EnteredEvent.
 */
namespace DORTEFEN.JSON.NHIPGetLogPull
{
    internal class ParamsFingerEntered : EnteredEvent
    {
    }
}
