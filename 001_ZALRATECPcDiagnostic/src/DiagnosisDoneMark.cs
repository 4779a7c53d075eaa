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

        /// <summary>The broker names the user here when it starts the diagnostic without a handoff.</summary>
        public const string UserVariable="IXVOFEN_PC_DIAG_USER";

        /// <summary>
        /// Writes the mark for the user the handoff names, or without a handoff the user the broker
        /// put in <see cref="UserVariable"/>. Without either, or when the folder cannot be written,
        /// nothing is marked and false is returned.
        /// </summary>
        public static bool Write(BrilevioSession session,DateTimeOffset now)
        {
            Guid user;
            if(session==null && Guid.TryParse(Environment.GetEnvironmentVariable(UserVariable),out user)) session=new BrilevioSession{UserId=user};
            return WriteTo(DefaultFolder,session,now);
        }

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
