using System;

namespace ZALRATEC.PcDiagnostic
{
    /// <summary>
    /// 共通ログインから受け取った中央セッション。ServerUrl は環境変数 BRILEVIO_SERVER_URL から。
    /// </summary>
    public sealed class BrilevioSession
    {
        public string SessionHandle { get; set; }
        public Guid TenantId { get; set; }
        public Guid UserId { get; set; }
        public Guid DeviceId { get; set; }
        public string ServerUrl { get; set; }
    }
}
