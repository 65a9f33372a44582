using System.Reflection;

[assembly: AssemblyCompany("")]
[assembly: AssemblyProduct("TalteRex.Plugin.Authentication.Identity")]
[assembly: AssemblyTitle("TalteRex.Plugin.Authentication.Identity")]
[assembly: AssemblyVersion("1.0.0")]
[assembly: AssemblyFileVersion("1.0.0")]
[assembly: AssemblyInformationalVersion("1.0.0")]
