using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle(OnGuard.AssemblyInfo.PluginName)]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Elrevex OnGuard")]
[assembly: AssemblyProduct("Elrevex OnGuard")]
[assembly: AssemblyCopyright("Copyright © Elrevex OnGuard 2017")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

[assembly: AssemblyVersion(OnGuard.AssemblyInfo.PluginVersion)]
[assembly: AssemblyFileVersion(OnGuard.AssemblyInfo.PluginVersion)]

[assembly: ComVisible(false)]

[assembly: Guid(OnGuard.AssemblyInfo.PluginDefinitionId)]

namespace OnGuard
{
    internal abstract class AssemblyInfo
    {
        internal const string PluginDefinitionId = "121cbe86-bf5b-4465-9900-4115334c83c1";
        internal const string PluginDefinitionVersion = "1.0.0.0";
        internal const string PluginDefinitionName = "Elrevex OnGuard";

        internal const string PluginId = "555fb378-09ea-4c89-ad6b-aa04c91ffe37";
        internal const string PluginVersion = "1.0.0.0";
        internal const string PluginName = "OnGuardAcmServer";
        internal const string Configuration = "Release";
    }
}
