using VideoOS.Platform.AccessControl.Plugin;

namespace DORTEFEN.Units
{
    /// <summary>
    /// An entry of the active configuration: the server, a door or an access point.
    /// </summary>
    public interface IUnit
    {
        string Id { get; }
        string Name { get; }
        ACState Status { get; }
    }
}
