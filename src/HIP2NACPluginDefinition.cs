using System;
using System.Collections.Generic;
using VideoOS.Platform.AccessControl.Plugin;

namespace DORTEFEN
{
    /// <summary>
    /// Entry point pro BRILEVIO Access Control
    /// 
    /// Vsechny dalsi platformove tridy jsou registrovany z te konkretni
    /// tridy s pomoci metody HIP2NACPluginDefinition.Init().
    /// </summary>
    public class HIP2NACPluginDefinition : ACPluginDefinition
    {
        /// <summary>
        /// Filled in Init and emptied in Close, so the list is only populated while the definition
        /// is active.
        /// </summary>
        private readonly List<ACPlugin> _accessControlPlugins = new List<ACPlugin> {};

        /// <summary>
        /// The host identifies the plug-in by this fixed Guid; changing it makes the host see a
        /// different plug-in.
        /// </summary>
        public override Guid Id { get { return new Guid("794d7819-1e56-496b-9ac3-a70049ed659e"); } }
        public override string Name { get { return "BRILEVIO Access Control"; } }
        public override string Manufacturer { get { return "BRILEVIO BRIMETRO a.s."; } }
        public override string VersionString { get { return DORTEFEN.AssemblyInfo.Version; } }
        public override List<ACPlugin> ACPlugins { get { return _accessControlPlugins; } }

        /// <summary>
        /// Each Init call adds one more plugin instance; Close must run between repeated Init calls
        /// so only one instance is registered.
        /// </summary>
        public override void Init()
        {
            // Pridame instanci uvnitr BRILEVIO Access Control pluginu, ktera je
            // registrovana pod ACPlugin
            _accessControlPlugins.Add(new DORTEFEN.Plugin.DORTEFENPlugin());
        }

        public override void Close()
        {
            _accessControlPlugins.Clear();
        }
    }
}
