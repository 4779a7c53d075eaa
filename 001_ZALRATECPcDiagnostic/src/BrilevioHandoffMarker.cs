/*
 * Exposes a single public string constant; no logic or state lives here.
 */
namespace ZALRATEC.PcDiagnostic
{
    public static class BrilevioHandoffMarker
    {
        public const string Marker = "LandeRiaHandoffReceiverV2";
    }
}
