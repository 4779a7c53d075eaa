using System.Runtime.Serialization;

namespace ZALRATEC.PcDiagnostic
{
    /// <summary>
    /// 質問・不具合の送信内容。JSON の名前は中央サーバーの既定（先頭小文字）に合わせる。
    /// </summary>
    [DataContract]
    public sealed class BrilevioImprovementRequest
    {
        [DataMember(Name="sessionHandle")] public string SessionHandle { get; set; }
        [DataMember(Name="tenantId")] public string TenantId { get; set; }
        [DataMember(Name="userId")] public string UserId { get; set; }
        [DataMember(Name="deviceId")] public string DeviceId { get; set; }
        [DataMember(Name="operationId")] public string OperationId { get; set; }
        [DataMember(Name="productId")] public string ProductId { get; set; }
        [DataMember(Name="screenId")] public string ScreenId { get; set; }
        [DataMember(Name="occurredAtUtc")] public string OccurredAtUtc { get; set; }
        [DataMember(Name="category")] public string Category { get; set; }
        [DataMember(Name="body")] public string Body { get; set; }
        [DataMember(Name="appName")] public string AppName { get; set; }
        [DataMember(Name="screenName")] public string ScreenName { get; set; }
        [DataMember(Name="appVersion")] public string AppVersion { get; set; }
    }
}
