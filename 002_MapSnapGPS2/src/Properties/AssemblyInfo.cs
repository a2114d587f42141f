using System.Reflection;

// The version that the settings page and the feedback mail show.
[assembly: AssemblyTitle("MapSnapGPS2")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
