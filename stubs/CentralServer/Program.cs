// スタンドイン：中央サーバー（NWSサーバー）の代わり。本物のサーバーではない。
// 手元（127.0.0.1）だけで聞き、データはメモリだけに持つ。始めのデータはコマンドラインから受け取る：
//   dotnet run --project stubs/CentralServer -- --port 5080 --company-code C001 --company-name "会社名"
//     --admin-email admin@example.test --admin-name "管理者名" --admin-password "..." [--download-folder DIR] [--trial-days 日数]
//   --trial-days はお試しを短くするだけ（1〜30、決めなければ 30）。長くはできない。
// ブローカー側：BRILEVIO_SERVER_URL=http://127.0.0.1:5080/ と BRILEVIO_SERVER_PROFILE=local-pilot
using System.Net;
using System.Text.Json;
using CentralServer;

var given = new Dictionary<string, string>(StringComparer.Ordinal);
for (var i = 0; i + 1 < args.Length; i += 2)
    if (args[i].StartsWith("--", StringComparison.Ordinal)) given[args[i][2..]] = args[i + 1];
string[] required = ["port", "company-code", "company-name", "admin-email", "admin-name", "admin-password"];
var trialDays = 30;
if (required.FirstOrDefault(k => !given.ContainsKey(k)) is { } missing || !int.TryParse(given["port"], out var port)
    || given.TryGetValue("trial-days", out var days) && (!int.TryParse(days, out trialDays) || trialDays is < 1 or > 30))
{
    Console.Error.WriteLine("使い方: --port N --company-code C --company-name 名前 --admin-email メール --admin-name 名前 --admin-password パスワード [--download-folder フォルダ] [--trial-days 日数（1〜30）]");
    return 2;
}

var store = new Store
{
    CompanyCode = given["company-code"],
    CompanyName = given["company-name"],
    DownloadFolder = given.GetValueOrDefault("download-folder") ?? "",
    TrialDays = trialDays,
};
var admin = new Employee { Email = given["admin-email"].Trim(), Name = given["admin-name"], Role = "Admin", Password = given["admin-password"] };
admin.Code = new FirstCode { GivenTo = admin.Email };
store.Employees.Add(admin);

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var web = builder.Build();
var h = new Http(store);

Desktop.Map(web, h);
Staff.Map(web, h);
Admin.Map(web, h);

// download/*：コマンドラインのフォルダにあるファイルだけを出す。無ければ 404。.sha256 は無ければファイルから出す。
web.MapMethods("download/{name}", ["GET", "HEAD"], (string name) =>
{
    if (name != Path.GetFileName(name) || store.DownloadFolder.Length == 0) return Results.NotFound();
    if (File.Exists(store.File(name))) return Results.File(store.File(name), "application/octet-stream");
    return name.EndsWith(".sha256", StringComparison.Ordinal) && store.Sha256Of(name[..^7]) is { } sha
        ? Results.Text(sha + "  " + name[..^7] + "\n")
        : Results.NotFound();
});

Console.WriteLine($"スタンドインの NWSサーバー（本物ではありません）: http://127.0.0.1:{port}/");
Console.WriteLine($"会社: {store.CompanyCode} {store.CompanyName}　お試し {store.Trial().End} まで");
Console.WriteLine($"最初の管理者 {admin.Email} の初回コード: {admin.Code.Value}（{admin.Code.ExpiresAtUtc:O} まで）");
web.Run();
return 0;

namespace CentralServer
{
    /// <summary>要求の読み取りと、会期・管理者の確かめ。どの答えも Gate の中で作る。</summary>
    public sealed class Http(Store store)
    {
        public Store Store => store;

        public IResult Locked(Func<IResult> f) { lock (store.Gate) return f(); }

        public static string? Bearer(HttpContext c) =>
            c.Request.Headers.Authorization.ToString() is { } a && a.StartsWith("Bearer ", StringComparison.Ordinal) ? a[7..].Trim() : null;

        /// <summary>Bearer の会期がある人だけ。無ければ 401。</summary>
        public IResult Me(HttpContext c, Func<Session, Employee, IResult> f) => Locked(() =>
            store.Live(Bearer(c)) is { } s ? f(s, store.ById(s.UserId)!) : Refuse(401, "SESSION_INVALID", "ログインし直してください。"));

        /// <summary>管理者の会期だけ。会期が無ければ 401、管理者でなければ 403。</summary>
        public IResult Admin(HttpContext c, Func<Employee, IResult> f) => Me(c, (_, e) =>
            e.Admin ? f(e) : Refuse(403, "ADMIN_ONLY", "この操作はユーザー管理者だけができます。"));

        public static IResult Refuse(int status, string code, string message) =>
            Results.Json(new { code, message, allowed = false }, statusCode: status);

        public static IResult Done(string message) => Results.Ok(new { message });

        public static string? Str(JsonElement b, string name) =>
            b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        public static bool? Bool(JsonElement b, string name) =>
            b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;

        public static long? Long(JsonElement b, string name) =>
            b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;

        public static Guid? Id(JsonElement b, string name) => Guid.TryParse(Str(b, name), out var g) ? g : null;

        public static List<string> Strings(JsonElement b, string name) =>
            b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
                ? [.. v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!)] : [];

        /// <summary>会期の答え（ログインと AIメールの会期で同じ形）。アプリの一覧は PC診断と、その人が使う物（Employee.Uses）。</summary>
        public object SessionBody(Session s, Employee e, HttpContext c)
        {
            var codes = s.AppCode == "" ? e.AppCodes.ToList() : [s.AppCode];
            var (end, left) = store.Trial();
            return new
            {
                sessionHandle = s.Handle, tenantId = store.TenantId, userId = e.Id, deviceId = s.Device.Id,
                sessionGeneration = s.Generation, deviceGeneration = s.Device.Generation, expiresAtUtc = s.ExpiresAtUtc,
                authorizedAppCode = codes[0], deviceProof = s.Proof, revoked = false, authorizedAppCodes = codes,
                grantedPermissions = codes.ToDictionary(a => a, a => e.App(a).Granted),
                deviceState = s.Device.State, isUserAdmin = e.Admin, organizationCode = store.CompanyCode, companyName = store.CompanyName,
                dataFolder = store.Settings()["dataFolder"]?.GetValue<string>(),
                projectManagementSetupSha256 = store.Sha256Of("ixvofen-project-management-setup.exe"),
                contractNotice = $"お試し（{end} まで）・スタンドインの NWSサーバー",
                outsideOffice = store.Outside(c.Connection.RemoteIpAddress),
                displayName = e.Name, contractKind = "trial", contractEndDate = end, contractDaysLeft = left,
            };
        }
    }
}
