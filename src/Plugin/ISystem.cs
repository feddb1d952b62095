using DORTEFEN.Managers;
using DORTEFEN.Units;

namespace DORTEFEN.Plugin
{
    /// <summary>
    /// The system as its managers and clients see it: the managers by their own types.
    /// </summary>
    public interface ISystem
    {
        DORTEFENConnectionManager ConnectionManager { get; }
        DORTEFENConfigurationManager ConfigurationManager { get; }
        DORTEFENCredentialHolderManager CredentialHolderManager { get; }
        DORTEFENCommandManager CommandManager { get; }
        DORTEFENStateManager StateManager { get; }
        DORTEFENEventManager EventManager { get; }
        ASCClient ASCClient { get; }
    }
}
