// スタンドイン：中央サーバー（NWSサーバー）の代わり。本物のサーバーではない。
// 中身はすべてメモリだけ。止めれば消える。始めのデータはコマンドラインの会社と最初の管理者だけ。
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CentralServer;

public sealed class Employee
{
    public Guid Id = Guid.NewGuid();
    public string Email = "", Name = "", Role = "User";
    public string? Password;                       // null = まだ決めていない（初回コードで入る時に決まる）
    public bool Active = true, Mobile, PersonalPcAllowed;
    public int Failures;
    public int? MaxDevices;
    public bool? InviteSent;                       // スタンドインはメールを送らない：登録した人は false
    public string? RegistrationOp, LastPcName, CommonLoginVersion, PmVersion, StorageNote, LastUpdateResult, OldPm;
    public DateTime? LastLoginAtUtc, LockedUntilUtc;   // ロックは決まりの分だけ（管理者はその前にも解ける）
    public FirstCode? Code;                        // この人だけの初回コード
    public Dictionary<string, AppGrant> Apps = new(StringComparer.Ordinal);
    public string Prompt = "";
    public string? PromptNote;                     // 管理者が書き換えた時の本人への案内。本人が保存すると消える
    public bool Admin => Role == "Admin";
    public bool Locked => DateTime.UtcNow < LockedUntilUtc;
    public IEnumerable<string> AppCodes => Store.AppCodes.Where(Uses);
    /// <summary>PC診断は全員の物。管理者は選ばなくても全部を使う。ほかは「使う」を付けた人だけ（登録しただけでは使えない）。</summary>
    public bool Uses(string app) => app == Store.FreeApp || Admin || Apps.TryGetValue(app, out var g) && g.Uses;
    public bool NoWorkApp => AppCodes.All(a => a == Store.FreeApp);
    public AppGrant App(string code) => Apps.TryGetValue(code, out var g) ? g : Apps[code] = new AppGrant();
}

public sealed class AppGrant
{
    public bool Uses;
    public List<string> Granted = [];
    public long? Daily, Monthly, Total;
    public string OnLimit = "stop";
}

public sealed class FirstCode
{
    public string Id = Guid.NewGuid().ToString("N"), Value = Store.NewCode(), GivenTo = "", State = "Active";
    public DateTime ExpiresAtUtc = DateTime.UtcNow.AddHours(72);
    public bool Usable => State == "Active" && DateTime.UtcNow < ExpiresAtUtc;
}

public sealed class Device
{
    public Guid Id = Guid.NewGuid();
    public string Key => Id.ToString("N");
    public Guid UserId;
    public string PcName = "", Mac = "", WindowsId = "", Network = "", Ownership = "Company", Usage = "Dedicated", State = "Pending";
    public string UpdatedBy = "", UpdatedAtUtc = "", ApprovedBy = "", ApprovedAtUtc = "";
    public long Generation = 1;
    public string? WaitToken, Version;
    public DateTime CreatedAtUtc = DateTime.UtcNow;
    public DateTime? LastSeenAtUtc;
    public bool? PmOpen;
    public bool SignedOut;
}

public sealed class Session
{
    public string Handle = Store.Hex(32), Proof = Store.Hex(32), AppCode = "";
    public Guid UserId;
    public Device Device = null!;
    public long Generation = 1;
    public DateTime ExpiresAtUtc = DateTime.UtcNow.AddHours(12);
    public bool Revoked;
    public DateTime? ReloginAtUtc;
    public string? Ticket;                          // AIメールの札から開いた会期
}

public sealed record UsageLine(Guid UserId, string App, DateTime AtUtc, long Tokens);
public sealed record DeletedRow(Guid DeletionId, Employee Employee, DateTime AtUtc, string By);
public sealed record QuestionRow(Guid Id, Guid UserId, string Product, string ScreenName, string ScreenId, DateTime AtUtc, string Category, string Body, string OperationId);
public sealed record DiskNote(string Pc, string Email, DateTime AtUtc, string Kind, string Target, long FreeMb, string Level);
public sealed record Notice(string OperationId, string Recipient, string Name, string BodySha256, DateTime QueuedAtUtc) { public DateTime? RecordedAtUtc { get; set; } }
public sealed record MailTicket(string Value, string Proof, Guid UserId, Device Device, DateTime ExpiresAtUtc, long Generation);

public sealed class AiRequest
{
    public string Id = Guid.NewGuid().ToString("N"), Line = "", Status = "pending", RequestedBy = "", Op = "", DecidedAtUtc = "";
    public Guid UserId;
    public DateTime CreatedAtUtc = DateTime.UtcNow;
}

public sealed class Skill
{
    public Guid Id = Guid.NewGuid();
    public string Text = "", ApprovedBy = "";
    public DateTime ApprovedAtUtc = DateTime.UtcNow;
    public int UsedCount;
    public bool Retired;
}

public sealed class Store
{
    public static readonly string[] AppCodes = ["project-management", "partner-management", "customer-mail-ai", Store.FreeApp];
    public const string FreeApp = "pc-diagnostic";

    public readonly object Gate = new();
    public readonly Guid TenantId = Guid.NewGuid();
    public readonly DateTime TrialStartUtc = DateTime.UtcNow;
    public readonly byte[] ReceiptKey = RandomNumberGenerator.GetBytes(32);
    public string CompanyCode = "", CompanyName = "", DownloadFolder = "";
    public int TrialDays;

    public readonly List<Employee> Employees = [];
    public readonly List<DeletedRow> Deleted = [];
    public readonly List<Device> Devices = [];
    public readonly Dictionary<string, Session> Sessions = new(StringComparer.Ordinal);
    public readonly Dictionary<string, string> AiTokens = new(StringComparer.Ordinal);     // token → 会期
    public readonly List<FirstCode> CompanyCodes = [];
    public readonly List<(string Cidr, string By, string AtUtc)> Networks = [];
    public readonly List<UsageLine> Usage = [];
    public readonly List<QuestionRow> Questions = [];
    public readonly List<AiRequest> AiRequests = [];
    public readonly List<Skill> Skills = [];
    public readonly List<DiskNote> DiskNotes = [];
    public readonly List<Notice> Notices = [];
    public readonly List<MailTicket> Tickets = [];
    public readonly Dictionary<string, long> MobileAcks = new(StringComparer.Ordinal);
    public readonly HashSet<string> CancelOps = new(StringComparer.Ordinal);
    public readonly Dictionary<string, JsonNode> Docs = new(StringComparer.Ordinal);
    public bool MobileEnabled, SkillsEnabled = true;
    public DateTime? WindowOpenedAtUtc, WindowUntilUtc;
    public readonly List<Device> WindowJoins = [];
    public bool Holding;
    public long HoldGeneration;
    public string HoldBy = "", HoldAtUtc = "";
    public string? MinimumClientReason;

    public static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));
    public static string Now => DateTime.UtcNow.ToString("O");

    /// <summary>読み違えやすい字を除いた 10 文字。</summary>
    public static string NewCode() =>
        string.Concat(RandomNumberGenerator.GetBytes(10).Select(b => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[b % 32]));

    // ── 「最後に保存した JSON をキーごとに持つ」入れ物（設定のたぐいはみなこれ）──
    public JsonObject Doc(string key) => Docs.TryGetValue(key, out var d) ? (JsonObject)d.DeepClone() : new JsonObject();
    public void Save(string key, JsonObject doc) => Docs[key] = doc.DeepClone();

    public Employee? Find(string? email) =>
        Employees.FirstOrDefault(e => string.Equals(e.Email, (email ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
    public Employee? ById(Guid id) => Employees.FirstOrDefault(e => e.Id == id);
    public Device? DeviceOf(string? key) => Devices.FirstOrDefault(d => d.Key == key);
    public string EmailOf(Guid id) => ById(id)?.Email ?? Deleted.FirstOrDefault(d => d.Employee.Id == id)?.Employee.Email ?? "";

    /// <summary>使える会期：期限内・取り消されていない・本人が今もいて使える・PC が承認のまま。</summary>
    public Session? Live(string? handle) =>
        handle is not null && Sessions.TryGetValue(handle, out var s) && !s.Revoked && DateTime.UtcNow < s.ExpiresAtUtc
        && ById(s.UserId) is { Active: true } && s.Device.State == "Approved" ? s : null;

    public Session Open(Employee e, Device d, string appCode)
    {
        var s = new Session { UserId = e.Id, Device = d, AppCode = appCode, Generation = Sessions.Values.Count(x => x.UserId == e.Id) + 1 };
        Sessions[s.Handle] = s;
        return s;
    }

    public bool WindowOpen => WindowUntilUtc is { } u && DateTime.UtcNow < u;

    /// <summary>その人の承認した PC が、決めた台数に来ているか（ログインでも承認でも同じ上限）。</summary>
    public bool DevicesFull(Guid user) =>
        ById(user)?.MaxDevices is { } max && Devices.Count(x => x.UserId == user && x.State == "Approved") >= max;

    /// <summary>契約はいつもお試し：一つの仕事のアプリを使えるのは、管理者も含めて 2 人まで（PC診断は数えない）。</summary>
    public const string TrialUsersText = "お試しの間は、管理者も含めて 2 人までです。";
    public bool AppFull(string app) => app != FreeApp && Employees.Count(e => e.Uses(app)) >= 2;
    /// <summary>この人（null なら新しい人）を管理者にすると、どれかのアプリがお試しの人数を超えるか。</summary>
    public bool NoRoomForAdmin(Employee? e) => AppCodes.Any(a => e?.Uses(a) != true && AppFull(a));

    public void Approve(Device d, string by)
    {
        d.State = "Approved";
        d.Generation++;
        d.ApprovedBy = d.UpdatedBy = by;
        d.ApprovedAtUtc = d.UpdatedAtUtc = Now;
    }

    public JsonObject Settings()
    {
        var s = Doc("company/settings");
        s["registeredPcOnly"] ??= true;
        s["enrollmentMethod"] ??= "FirstCode";
        s["windowMinutes"] ??= 30;
        s["windowScope"] ??= "All";
        s["windowOpenUntilUtc"] = WindowUntilUtc?.ToString("O");
        s["windowOpenedAtUtc"] = WindowOpenedAtUtc?.ToString("O");
        return s;
    }

    /// <summary>会社の回線が決めてあって、どれにも入らない時だけ「出先」。</summary>
    public bool? Outside(IPAddress? address) =>
        Networks.Count == 0 || address is null ? null
        : !Networks.Any(n => IPNetwork.TryParse(n.Cidr, out var net) && net.Contains(address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address));

    /// <summary>お試しの終わりの日と残りの日数（始めた時から数える）。本契約とは決して言わない。</summary>
    public (string End, int DaysLeft) Trial()
    {
        var end = TrialStartUtc.Date.AddDays(TrialDays);
        return (end.ToString("yyyy-MM-dd"), (int)Math.Ceiling((end - DateTime.UtcNow).TotalDays));
    }

    public string File(string name) => DownloadFolder.Length == 0 ? "" : Path.Combine(DownloadFolder, name);

    /// <summary>置いてある .sha256 の最初の語、無ければファイルから出す。ファイルも無ければ null。</summary>
    public string? Sha256Of(string name)
    {
        var side = File(name + ".sha256");
        if (side.Length > 0 && System.IO.File.Exists(side))
            return System.IO.File.ReadAllText(side).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        var path = File(name);
        if (path.Length == 0 || !System.IO.File.Exists(path)) return null;
        using var f = System.IO.File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(f));
    }

    public long TokensOf(Guid user, string? app, DateTime fromUtc) =>
        Usage.Where(u => u.UserId == user && (app is null || u.App == app) && u.AtUtc >= fromUtc).Sum(u => u.Tokens);
}
