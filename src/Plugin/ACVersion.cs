using VideoOS.Platform.AccessControl.Plugin;

namespace DORTEFEN.Plugin
{
    /// <summary>
    /// Trida obsahujici informace o verzi pluginu
    /// </summary>
    static class ACVersion
    {
        /// <summary>
        /// Minimalni podporovana verze Milestone aplikace
        /// </summary>
        public static readonly System.Version MinimalVersion = new System.Version(1, 14, 0, 0);
    }
}
