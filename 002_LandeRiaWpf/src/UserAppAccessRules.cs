using System.Collections.Generic;

namespace LandeRia.Wpf;

/// <summary>1 人の、この app を使うか・通す口＝権限（1 行）</summary>
public sealed record UserAppState(string AppCode, bool Uses, IReadOnlySet<string> Granted);

/// <summary>保存の 1 手</summary>
/// <param name="Kind">
/// <see cref="UserAppSaveStep.KindUses"/>（使う／はずす）か
/// <see cref="UserAppSaveStep.KindPermissions"/>（通す口の置きかえ）
/// </param>
public sealed record UserAppSaveStep(
    string AppCode, string Kind, bool Uses, IReadOnlyList<string> Granted)
{
    /// <summary>
    /// Kind is a plain string rather than an enum, so these constants are the exact spellings a
    /// step carries.
    /// </summary>
    public const string KindUses = "Uses";
    public const string KindPermissions = "Permissions";
}
