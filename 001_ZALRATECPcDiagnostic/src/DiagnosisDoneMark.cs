using System;
using System.Globalization;
using System.IO;

namespace ZALRATEC.PcDiagnostic
{
    /// <summary>
    /// 「調べ終えた」印。共通ログイン側の LandeRia.Wpf.PcDiagnosticDone が同じ置き場・名前・行を読む。
    /// </summary>
    public static class DiagnosisDoneMark
    {
        /// <summary>LocalUserData.Root()\IXVOFEN\導入手順 (OnboardingFlow.DefaultFolder).</summary>
        public static string DefaultFolder
        {
            get
            {
                var root=Environment.GetEnvironmentVariable("IXVOFEN_TEST_LOCAL");
                if(string.IsNullOrEmpty(root)) root=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(root,"IXVOFEN","導入手順");
            }
        }

        public static string FileName(Guid userId) { return "PC診断_調べ終えた_"+userId.ToString("D")+".txt"; }

        /// <summary>
        /// Writes the mark for the user the handoff names. Without a handoff, or when the folder
        /// cannot be written, nothing is marked and false is returned.
        /// </summary>
        public static bool Write(BrilevioSession session,DateTimeOffset now) { return WriteTo(DefaultFolder,session,now); }

        internal static bool WriteTo(string folder,BrilevioSession session,DateTimeOffset now)
        {
            if(session==null || session.UserId==Guid.Empty) return false;
            try
            {
                Directory.CreateDirectory(folder);
                // The time changes on every run, so the broker sees a mark different from the one it noted at launch.
                File.WriteAllText(Path.Combine(folder,FileName(session.UserId)),"調べ終えた日時="+now.ToString("o",CultureInfo.InvariantCulture)+"\n");
                return true;
            }
            catch(Exception ex) when(ex is IOException || ex is UnauthorizedAccessException){return false;}
        }
    }
}
