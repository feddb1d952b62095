//
// FILE CONSTANTS
//
namespace DORTEFEN
{
    // kvuli visual studio napoveda
    abstract class AssemblyInfo
    {
        internal const string Major = "1";
        internal const string Minor = "5";
        internal const string Build = "0";
        internal const string Revision = "105";
        internal const string BuildDate = "";

        internal const string Version = "1.5.0.105";
        internal const string FileVersion = "1.5.0.105";
        internal const string AssemblyVersion = "1.1.0.0";

        internal const string CompanyName = "BRILEVIO BRIMETRO a.s.";
        internal const string Copyright = "BRILEVIO BRIMETRO a.s.";
        internal const string Trademark = "BRILEVIO";
        internal const string ProductName = "BRILEVIO Access Control module for XProtect® Access";
        internal const string ProductNameShort = "BRILEVIO Access Control";
        internal const string Description = "BRILEVIO Access Control plugin for integration with XProtect® Access. This allows you to control your cameras and your access control system from one centralized interface";
        internal const string Configuration = "Release";

        internal const string FullDescription = "BRILEVIO Access Control plugin for integration with XProtect® Access. This allows you to control your cameras and your access control system from one centralized interface";

        internal const string VersionSuffix = "";
    }
}
