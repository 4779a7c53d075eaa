using System.Runtime.Serialization;

namespace ZALRATEC.PcDiagnostic
{
    /// <summary>
    /// 質問・不具合の送信内容。JSON の名前は共通ログインの質問（LandeRia.Wpf.QuestionClient）が同じ api/v3/improvements へ送る名前に合わせる。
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
        [DataMember(Name="brilevioStatus")] public string ScreenId { get; set; }
        [DataMember(Name="userOccurredAt")] public string OccurredAtUtc { get; set; }
        [DataMember(Name="category")] public string Category { get; set; }
        [DataMember(Name="bodyText")] public string Body { get; set; }
        [DataMember(Name="titleName")] public string AppName { get; set; }
        [DataMember(Name="windowCaption")] public string ScreenName { get; set; }
        [DataMember(Name="appVersion")] public string AppVersion { get; set; }
    }
}
