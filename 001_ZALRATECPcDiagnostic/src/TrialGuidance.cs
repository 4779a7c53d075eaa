/*
 * Chooses one next-step message from the PC readout and sample result, checking in order:
 * unreadable OS, unsupported OS, no sample yet, leftover sample files, completed sample, then any
 * other outcome; the first match wins.
 */
using System;
namespace ZALRATEC.PcDiagnostic
{
    public static class TrialGuidance
    {
        public static string For(PcReadout pc, SampleResult sample)
        {
            if (pc.Os.StartsWith("未確認", StringComparison.Ordinal)) return "次にすること: OSを確認できません。お試しを案内する前にWindowsの版を確認し、担当者へ相談してください。";
            if (!pc.DiagnosticSupported || !pc.AppOsSupported) return "次にすること: NWSAIアプリのOS条件はE（利用不可）です。アプリのお試しは案内しません。";
            if (sample == null) return "次にすること: OS条件は通過しました。希望する場合はサンプルを試し、結果と注意点を確認してください。";
            if (sample.Code == "要対応") return "次にすること: サンプルの片付けを確認できません。表示された場所を担当者へ伝え、確認が終わるまでアプリのお試しを保留してください。";
            if (sample.Code == "完了")
            {
                // The grade text is searched for the D and unconfirmed markers; any other grade
                // gets the general trial message.
                string verdict = PerformanceGrade.Evaluate(pc, sample);
                if (verdict.Contains("暫定判定: D")) return "次にすること: NWSAIの提供アプリをお試しいただけます。暫定Dの注意点を確認し、使うかは利用者が判断してください。問題があれば中止し担当者へ伝えてください。";
                if (verdict.Contains("暫定判定: 未確認")) return "次にすること: 必要なPC情報が不足しています。OS条件は通過していますが利用可否は未確認です。担当者の案内でアプリを試す場合は、動作を確認し問題があれば中止してください。";
                return "次にすること: NWSAIの提供アプリをお試しください。暫定等級は動作保証ではありません。起動と基本操作を確認し、問題があれば中止し担当者へ伝えてください。";
            }
            // Remaining codes, such as stopped, failed or X, still permit a guided trial.
            return "次にすること: 診断は" + sample.Code + "のため未完了ですが、Eとは判定していません。OS条件が通る場合、担当者の案内に従ってNWSAIの提供アプリをお試しいただけます。起動と基本操作を確認し、問題があれば中止して診断の理由を担当者へ伝えてください。";
        }
    }
}
