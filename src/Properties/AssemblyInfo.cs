using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("MellaLor")]
[assembly: AssemblyDescription("Visio add-in for placing Peltelin products and snap-ins on drawings")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Peltelin")]
[assembly: AssemblyProduct("MellaLor")]
[assembly: AssemblyCopyright("Copyright © Peltelin 2026")]
[assembly: AssemblyTrademark("Peltelin")]
[assembly: AssemblyCulture("")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MellaLor.Tests")]
