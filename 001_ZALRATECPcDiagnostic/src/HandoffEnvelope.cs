using System;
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
    }
}
