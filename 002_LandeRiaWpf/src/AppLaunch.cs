/*
 * Reads and checks an app manifest kept under an install root, then turns a chosen app id into a
 * launch target. Each executable path is held inside that root, and a marker stored as assembly
 * metadata must match the app id and its contract version. ValidateTarget also compares the
 * executable's SHA-256 against the manifest in fixed time, while ValidateInstalledTarget swaps in
 * the hash computed from disk. Target and both validators pick entries with Single, so they rely
 * on Load having already rejected duplicate or unknown ids. AppLog appends timestamped single-line
 * records to a log file and returns false, not an exception, when a write fails.
 */
using System.IO;
using System.Diagnostics;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Text.Json;
using LandeRia;
using LandeRia.Storage;

namespace LandeRia.Wpf;

/// <summary>
/// Load rejects profiles other than "default" and "employee-ai-pm", so under "employee-ai-pm" a
/// partnerboard entry fails with manifest-apps-invalid. Duplicate ids shrink the set below the list
/// count and fail the same way. Progressboard needs a minimum version of at least 3 and marker V3,
/// and its metadata must read "brilevio.progressboard:3"; other apps expect ":2". The marker is
/// read from the sibling .dll, or from the executable itself only for launch-only ids.
/// CanonicalChild needs the resolved path to begin with the root plus a separator, so with root
/// C:\app the relative path ..\x resolves to C:\x and fails with path-escape.
/// </summary>
public sealed record AppLaunchManifest(int ContractVersion, List<AppManifestEntry> Apps) { public const string LaunchOnlyMarker = "LandeRiaLaunchOnlyV1"; public static readonly IReadOnlySet<string> LaunchOnlyAppIds = new HashSet<string>(StringComparer.Ordinal){"brilevio.pc-diagnostic"}; public string ReleaseProfile { get; init; } = "default"; public static AppLaunchManifest Load(string root){ var m=JsonSerializer.Deserialize<AppLaunchManifest>(File.ReadAllText(Path.Combine(root,"brilevio-app-manifest.json")),new JsonSerializerOptions{PropertyNameCaseInsensitive=true}) ?? throw new InvalidDataException("manifest-invalid"); var required=m.ReleaseProfile switch{"default"=>new[]{"brilevio.partnerboard","brilevio.progressboard","brilevio.customer-mail-ai"},"employee-ai-pm"=>new[]{"brilevio.progressboard","brilevio.customer-mail-ai"},_=>throw new InvalidDataException("manifest-profile-invalid")}; var optional=new[]{"brilevio.pc-diagnostic"}; var ids=m.Apps.Select(x=>x.AppId).ToHashSet(StringComparer.Ordinal); if(m.ContractVersion<3 || !required.All(ids.Contains) || ids.Any(x=>!required.Contains(x) && !optional.Contains(x)) || ids.Count!=m.Apps.Count) throw new InvalidDataException("manifest-apps-invalid"); foreach(var e in m.Apps){var min=e.AppId=="brilevio.progressboard"?3:2;if(e.MinimumContractVersion<min || !AllowedMarkers(e.AppId).Contains(e.CapabilityMarker) || e.Sha256==null || e.Sha256.Length!=64 || e.Sha256.Any(c=>!Uri.IsHexDigit(c)))throw new InvalidDataException("manifest-entry-invalid");CanonicalChild(root,e.ExecutableRelativePath);}return m;} public AppLaunchTarget Target(string root,string appId){var e=Apps.Single(x=>x.AppId==appId);var p=CanonicalChild(root,e.ExecutableRelativePath);var marker=e.CapabilityMarker;var expected=$"{appId}:{(appId=="brilevio.progressboard"?3:2)}";if(ReadAssemblyMetadata(MarkerFile(p,appId),marker) != expected)throw new InvalidDataException("consumer-capability-marker-mismatch");return new AppLaunchTarget(appId,p,e.Sha256,e.MinimumContractVersion);} static string MarkerFile(string executable,string appId){var assembly=Path.ChangeExtension(executable,".dll");if(File.Exists(assembly)) return assembly;if(LaunchOnlyAppIds.Contains(appId) && File.Exists(executable)) return executable;throw new InvalidDataException("consumer-assembly-missing");} static string? ReadAssemblyMetadata(string assemblyPath,string key){try{using var stream=File.OpenRead(assemblyPath);using var pe=new PEReader(stream);var reader=pe.GetMetadataReader();foreach(var handle in reader.GetAssemblyDefinition().GetCustomAttributes()){var attr=reader.GetCustomAttribute(handle);if(attr.Constructor.Kind!=HandleKind.MemberReference)continue;var ctor=reader.GetMemberReference((MemberReferenceHandle)attr.Constructor);if(ctor.Parent.Kind!=HandleKind.TypeReference)continue;var type=reader.GetTypeReference((TypeReferenceHandle)ctor.Parent);if(reader.GetString(type.Namespace)!="System.Reflection" || reader.GetString(type.Name)!="AssemblyMetadataAttribute")continue;var blob=reader.GetBlobReader(attr.Value);if(blob.ReadUInt16()!=1)continue;var name=blob.ReadSerializedString();var value=blob.ReadSerializedString();if(name==key)return value;}return null;}catch(BadImageFormatException ex){throw new InvalidDataException("consumer-assembly-invalid",ex);}} public AppLaunchTarget ValidateInstalledTarget(string root,string appId){var t=Target(root,appId);if(!File.Exists(t.ExecutablePath))throw new InvalidDataException("consumer-executable-missing");return t with{Sha256=AuthenticatedAppLauncher.BinaryHash(t.ExecutablePath)};} public AppLaunchTarget ValidateTarget(string root,string appId){var entry=Apps.Single(x=>x.AppId==appId);var t=Target(root,appId);if(!File.Exists(t.ExecutablePath))throw new InvalidDataException("consumer-executable-missing");var actual=Convert.FromHexString(AuthenticatedAppLauncher.BinaryHash(t.ExecutablePath));var expected=Convert.FromHexString(entry.Sha256!);if(!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(actual,expected))throw new InvalidDataException("consumer-binary-hash-mismatch");return t;} static string[] AllowedMarkers(string appId) => LaunchOnlyAppIds.Contains(appId) ? new[]{LaunchOnlyMarker,"LandeRiaHandoffReceiverV2"} : appId=="brilevio.progressboard" ? new[]{"LandeRiaHandoffReceiverV3"} : new[]{"LandeRiaHandoffReceiverV2"}; public bool UsesHandoff(string appId) => Apps.Single(x=>x.AppId==appId).CapabilityMarker!=LaunchOnlyMarker; public static string CanonicalChild(string root,string relative){if(Path.IsPathRooted(relative))throw new InvalidDataException("absolute-path-forbidden");var full=Path.GetFullPath(Path.Combine(root,relative));if(!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("path-escape");return full;}}
public sealed record AppPermissionInfo(string Code,string Name,int Tier,bool DefaultOn,bool Ready=true);
public sealed record AppUserPermissions(Guid UserId,string Email,string Role,bool Uses,IReadOnlyList<string> Granted,string? DisplayName=null,DateTime? InviteSentAtUtc=null);
public static class AppLog
{
    public const string FileName = "動きの記録.log";
    public static string Folder { get; set; } = DiskLog.LocalFolder;   // テストで差し替え可
    /// <summary>
    /// Serializes folder creation and appends among callers of this class in the process, so two
    /// lines are never interleaved.
    /// </summary>
    private static readonly object gate = new();

    /// <summary>記録できたら true。読み取り専用ドライブなどで失敗しても起動は止めない
    ///                    （＝飛行モードでも、見られない箱が起動を止める原因にならない）。</summary>
    public static bool Write(string what)
    {
        // In rescue mode nothing is written and the caller sees the same false as a failed write.
        if (RescueMode.IsOn) return false;
        string line;
        try
        {
            // Null becomes empty text, and CR and LF each turn into a space, so "a\r\nb" is
            // written as "a  b" and every record stays on one line. The timestamp uses local time
            // with its UTC offset, followed by a tab.
            line = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz") + "\t" + (what ?? "").Replace('\r',' ').Replace('\n',' ');
            lock (gate)
            {
                // The folder is created on each write, so a log folder removed while the app runs
                // is simply recreated on the next record.
                Directory.CreateDirectory(Folder);     // 文は2つに割れても互いに混ざらない
                // Appends UTF-8 text with the platform newline; the file is created on first use.
                File.AppendAllText(Path.Combine(Folder, FileName), line + Environment.NewLine, Encoding.UTF8);
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only I/O, access, argument and not-supported errors are swallowed here; any other
            // exception type still propagates to the caller.
            return false;
        }
    }

    /// <summary>止まったときの一行だけ。画面に出ている文言はそのまま置き、
    ///          なぜ止まったかの手がかり（種類、文言、最初の場所）を残す。</summary>
    public static bool Error(string where, Exception? ex)
        => Write($"止まった：{where}　{ex?.GetType().FullName}　{ex?.Message}　{(ex?.StackTrace?.Split('\n').FirstOrDefault()?.Trim())}");
}
