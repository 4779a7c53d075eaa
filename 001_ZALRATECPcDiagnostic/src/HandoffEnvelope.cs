using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace ZALRATEC.PcDiagnostic
{
    /// <summary>
    /// The part of LandeRia.Wpf.HandoffEnvelope this program reads. The broker writes it with
    /// System.Text.Json defaults, so the names are the record's names and the times are ISO text.
    /// </summary>
    [DataContract]
    internal sealed class HandoffEnvelope
    {
        [DataMember] public int IssuerPid { get; set; }
        [DataMember] public string TargetAppId { get; set; }
        [DataMember] public string IssuedAtUtc { get; set; }
        [DataMember] public string TargetBinarySha256 { get; set; }
        [DataMember] public int ContractVersion { get; set; }
        [DataMember] public HandoffCentralSession CentralSession { get; set; }
    }

    /// <summary>The part of LandeRia.Wpf.CentralSessionContext this program reads.</summary>
    [DataContract]
    internal sealed class HandoffCentralSession
    {
        [DataMember] public string SessionHandle { get; set; }
        [DataMember] public Guid TenantId { get; set; }
        [DataMember] public Guid UserId { get; set; }
        [DataMember] public Guid DeviceId { get; set; }
        [DataMember] public long SessionGeneration { get; set; }
        [DataMember] public long DeviceGeneration { get; set; }
        [DataMember] public string ExpiresAtUtc { get; set; }
        [DataMember] public string DeviceProof { get; set; }
        [DataMember] public bool Revoked { get; set; }

        /// <summary>LandeRia.Wpf.CentralSessionContext.IsUsable: every part present, not revoked, and before its expiry.</summary>
        internal bool IsUsable(DateTime nowUtc) =>
            !string.IsNullOrWhiteSpace(SessionHandle) && !string.IsNullOrWhiteSpace(DeviceProof) && !Revoked
            && TenantId!=Guid.Empty && UserId!=Guid.Empty && DeviceId!=Guid.Empty && SessionGeneration>0 && DeviceGeneration>0
            && nowUtc<DateTimeOffset.Parse(ExpiresAtUtc,CultureInfo.InvariantCulture).UtcDateTime;
    }
}
