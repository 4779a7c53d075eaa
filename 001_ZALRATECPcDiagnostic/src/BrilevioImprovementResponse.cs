using System.Runtime.Serialization;

namespace ZALRATEC.PcDiagnostic
{
    /// <summary>
    /// 送信への返事。Allowed が真のときだけ送れたことになる。
    /// </summary>
    [DataContract]
    public sealed class BrilevioImprovementResponse
    {
        [DataMember(Name="allowed")] public bool Allowed { get; set; }
        [DataMember(Name="code")] public string Code { get; set; }
        [DataMember(Name="message")] public string Message { get; set; }
    }
}
