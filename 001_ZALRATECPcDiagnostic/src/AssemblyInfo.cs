using System.Reflection;
using ZALRATEC.PcDiagnostic;

// The broker reads this from the exe and expects "<app id>:<contract version>".
[assembly: AssemblyMetadata(BrilevioHandoffMarker.Marker, "brilevio.pc-diagnostic:2")]
