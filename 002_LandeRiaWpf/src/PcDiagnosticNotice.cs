/*
 * Builds the blue admin notice saying this PC has not run the PC diagnostic. No notice is given at
 * the Folder stage, or when the step is marked done on either the admin-top window or the settings
 * window for the current person.
 */
using System;

namespace LandeRia.Wpf;

/// <summary>
/// 「PC 診断がまだ」の案内を起こす区切り。
/// </summary>
public static class PcDiagnosticNotice
{
    public const string Title = "この PC は、まだ PC 診断をしていません";
    public const string Why = "このままでも使えます。PC 診断で、この PC で IXVOFEN が動くかを調べておくと安心です。"
        + "管理者トップの［PC診断］で調べ終わると、導入手順の 3 番目は自動で済みになります（調べずに進める時は［済にする］）。";

    /// <summary>
    /// 段とこの PC で済みかから、青の一段の表記を起こす。案内を出さない時は null。
    /// </summary>
    public static AdminNotice? NoticeFor(SetupStep stage, bool doneOnThisPc)
    {
        // フォルダの段の時と、診断が済んでいる時は案内を出さない
        if (stage == SetupStep.Folder | doneOnThisPc) return null;
        // The notice carries the short label "診断未実施" and NoticeAction.None with an empty argument,
        // so it offers no action.
        return new(NoticeLevel.Blue, Title, Why, "診断未実施", NoticeAction.None, "");
    }

    /// <summary>
    /// DoneOnThisPc is evaluated on each call, so a newly written done mark takes effect the next
    /// time this runs.
    /// </summary>
    public static AdminNotice? NoticeNow(SetupStep stage)
        => NoticeFor(stage, DoneOnThisPc());

    /// <summary>管理者トップか設定のどちらかで 3 番目が済なら済。</summary>
    public static Func<bool> DoneOnThisPc { get; set; } = () =>
        OnboardingFlow.ReadManualDone(OnboardingFlow.DefaultFolder, FirstHelpGate.CurrentPerson(), "BrilevioAdminTopWindow").Contains(OnboardingFlow.PcDiagnosticStep)
        || OnboardingFlow.ReadManualDone(OnboardingFlow.DefaultFolder, FirstHelpGate.CurrentPerson(), "BrilevioAppSettingsWindow").Contains(OnboardingFlow.PcDiagnosticStep);
}
