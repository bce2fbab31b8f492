using System.Reflection;
[assembly: AssemblyCompany("Northbeam Networks")]
[assembly: AssemblyProduct("BRIDENIA VPN Client")]
[assembly: AssemblyVersion("1.3.0.0")]
[assembly: AssemblyFileVersion("1.3.0.0")]
[assembly: AssemblyInformationalVersion("1.3.0+client.4-stable.1")]
