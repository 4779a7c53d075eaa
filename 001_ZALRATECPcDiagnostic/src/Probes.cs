/*
 * Probes the Windows version, CPU, memory and free disk space into a PcReadout and turns it into
 * display text with a provisional performance grade. PcProbe.Read fills each reading in its own
 * try, so a failure only marks that field with the unconfirmed text and a reason, and the other
 * readings are still taken. PcReadout.ToDisplay writes the readings and the OS verdict, then adds
 * the output of PerformanceGrade.Evaluate and TrialGuidance.For. Both of these take an optional
 * SampleResult, and a grade from A to D needs that sample's Code to be the completed label.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace ZALRATEC.PcDiagnostic
{
    public sealed class PcReadout
    {
        /// <summary>
        /// Text fields start as the unconfirmed marker and numeric fields as null, so anything Read
        /// does not reach counts as unconfirmed.
        /// </summary>
        public string Os { get; set; }="未確認";
        public string Architecture { get; set; }="未確認";
        public string Cpu { get; set; }="未確認";
        public string Memory { get; set; }="未確認";
        public string Disk { get; set; }="未確認";
        public string SampleStorage { get; set; }="未確認";
        public bool DiagnosticSupported { get; set; }
        public bool AppOsSupported { get; set; }
        public int? LogicalCores { get; set; }
        public long? TotalMemoryMiB { get; set; }
        public long? AvailableMemoryMiB { get; set; }
        public long? SampleDiskFreeMiB { get; set; }
        public int UnconfirmedCount
        {
            get
            {
                // Counts six groups, each at most once; a group counts when its text starts with
                // the marker or its number is missing. The CPU fallback text for a missing name
                // does not start with the marker, so with cores known it adds nothing.
                return (Os.StartsWith("未確認", StringComparison.Ordinal)?1:0)
                    + (Architecture.StartsWith("未確認", StringComparison.Ordinal)?1:0)
                    + ((Cpu.StartsWith("未確認", StringComparison.Ordinal)||!LogicalCores.HasValue)?1:0)
                    + ((Memory.StartsWith("未確認", StringComparison.Ordinal)||!TotalMemoryMiB.HasValue||!AvailableMemoryMiB.HasValue)?1:0)
                    + (Disk.StartsWith("未確認", StringComparison.Ordinal)?1:0)
                    + ((SampleStorage.StartsWith("未確認", StringComparison.Ordinal)||!SampleDiskFreeMiB.HasValue)?1:0);
            }
        }
        public string ToDisplay(bool includeInitialSampleStatus=true, SampleResult sample=null)
        {
            var s=new StringBuilder();
            s.AppendLine("OS: "+Os);
            s.AppendLine("構成: "+Architecture);
            s.AppendLine("CPU: "+Cpu);
            s.AppendLine("メモリ: "+Memory);
            s.AppendLine("システムドライブ空き容量: "+Disk);
            s.AppendLine("サンプル用一時保存先の空き容量: "+SampleStorage);
            s.AppendLine("未確認: "+UnconfirmedCount+" 件。測れなかった項目は理由を括弧内に表示します。未確認だけで利用不可（E）とは判定しません。");
            s.AppendLine();
            // The unconfirmed check comes first because a failed OS read leaves
            // DiagnosticSupported false, which would otherwise show E. An unrecognised version
            // from DescribeWindows also starts with the marker and lands here.
            s.AppendLine(Os.StartsWith("未確認", StringComparison.Ordinal)
                ?"A12のOS条件: 未確認。安全のためサンプルを実行しません。対象外やEとは確定しません。"
                :!DiagnosticSupported
                    ?"利用不可（E）：このWindowsはA12対応範囲外です。NWSAI各アプリも利用できません。Windows 8.1以降のPCで診断してください。"
                    :AppOsSupported
                        ?"NWSAIアプリのOS条件: Windows 10以降を満たします（利用可能の確定ではありません）。"
                        :"NWSAIアプリのOS判定 E：利用不可（E）。Windows 10未満のため各アプリは使えません。A12による診断だけ可能です。");
            s.AppendLine(PerformanceGrade.Evaluate(this, sample));
            s.AppendLine(TrialGuidance.For(this, sample));
            if (includeInitialSampleStatus) s.AppendLine("サンプル判定: 未実施。結果は管理側へ送信していません。");
            else s.AppendLine("結果は管理側へ送信していません。");
            return s.ToString();
        }
    }

    public static class PcProbe
    {
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        struct OsVersionInfo { public int Size; public int Major; public int Minor; public int Build; public int Platform; [MarshalAs(UnmanagedType.ByValTStr,SizeConst=128)] public string ServicePack; }
        [StructLayout(LayoutKind.Sequential)]
        struct MemoryStatus { public uint Length; public uint Load; public ulong TotalPhysical; public ulong AvailablePhysical; public ulong TotalPageFile; public ulong AvailablePageFile; public ulong TotalVirtual; public ulong AvailableVirtual; public ulong AvailableExtendedVirtual; }
        /// <summary>
        /// RtlGetVersion returns 0 on success, and both structs need their size field set before
        /// the call.
        /// </summary>
        [DllImport("ntdll.dll", CharSet=CharSet.Unicode)] static extern int RtlGetVersion(ref OsVersionInfo version);
        [DllImport("kernel32.dll", SetLastError=true)] static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

        public static PcReadout Read()
        {
            var r=new PcReadout();
            try
            {
                var v=new OsVersionInfo { Size=Marshal.SizeOf(typeof(OsVersionInfo)) };
                if(RtlGetVersion(ref v)!=0) throw new InvalidOperationException("OS版を取得できません");
                r.Os=DescribeWindows(v.Major,v.Minor,v.Build);
                r.DiagnosticSupported=SupportsDiagnostic(v.Major,v.Minor);
                // Both support flags are set only when the version read succeeds; otherwise they
                // stay false.
                r.AppOsSupported=SupportsApps(v.Major);
            }
            catch(Exception ex){ r.Os=UnknownReason(ex); }
            try{ r.Architecture=Environment.Is64BitOperatingSystem?"64 bit OS":"32 bit OS"; }
            catch(Exception ex){ r.Architecture=UnknownReason(ex); }
            try
            {
                using(var k=Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    // A missing key or value gives the name-missing fallback text. An exception,
                    // such as denied access, leaves LogicalCores null as well.
                    var name=k==null?null:k.GetValue("ProcessorNameString") as string;
                    r.LogicalCores=Environment.ProcessorCount;
                    r.Cpu=(string.IsNullOrWhiteSpace(name)?"型番未確認（CPU名を取得できません）":name.Trim())+" / "+r.LogicalCores+" 論理コア";
                }
            }
            catch(Exception ex){ r.Cpu=UnknownReason(ex); }
            try
            {
                var m=new MemoryStatus { Length=(uint)Marshal.SizeOf(typeof(MemoryStatus)) };
                if(!GlobalMemoryStatusEx(ref m)) throw new InvalidOperationException("メモリを取得できません");
                // Integer division truncates to whole MiB; for example, 17179869184 bytes gives
                // 16384.
                r.TotalMemoryMiB=(long)(m.TotalPhysical/1048576UL);
                r.AvailableMemoryMiB=(long)(m.AvailablePhysical/1048576UL);
                r.Memory=r.TotalMemoryMiB+" MiB / 現在使用可能 "+r.AvailableMemoryMiB+" MiB";
            }
            catch(Exception ex){ r.Memory=UnknownReason(ex); }
            try
            {
                // The system directory's root, for example C:\ for C:\Windows\system32, selects
                // the drive that is measured.
                var root=Path.GetPathRoot(Environment.SystemDirectory); if(string.IsNullOrEmpty(root)) throw new InvalidOperationException("ドライブを特定できません");
                var d=new DriveInfo(root); r.Disk=(d.AvailableFreeSpace/1048576L)+" MiB";
            }
            catch(Exception ex){ r.Disk=UnknownReason(ex); }
            try
            {
                var root=Path.GetPathRoot(Path.GetTempPath()); if(string.IsNullOrEmpty(root)) throw new InvalidOperationException("一時保存先を特定できません");
                // The temp drive's free space is also kept as a number, because PerformanceGrade
                // needs it.
                var d=new DriveInfo(root); r.SampleDiskFreeMiB=d.AvailableFreeSpace/1048576L;
                r.SampleStorage=root+" / "+r.SampleDiskFreeMiB+" MiB";
            }
            catch(Exception ex){ r.SampleStorage=UnknownReason(ex); }
            return r;
        }

        /// <summary>
        /// Only access denial gets its own reason, and both texts start with the marker that
        /// UnconfirmedCount looks for.
        /// </summary>
        static string UnknownReason(Exception ex)
        { return ex is UnauthorizedAccessException?"未確認（情報を読む権限がありません）":"未確認（情報を取得できませんでした）"; }

        public static string DescribeWindows(int major, int minor, int build)
        {
            // Windows 11 also reports major 10, so build 22000 or later is checked before plain
            // 10; for example, 10.0.22631 gives Windows 11 (build 22631). Versions not listed,
            // such as 11.0, give the unconfirmed text with the numbers.
            var name=major==6 && minor==3 ? "Windows 8.1" :
                     major==6 && minor==2 ? "Windows 8.0（対応範囲外）" :
                     major==6 && minor==1 ? "Windows 7（対応範囲外）" :
                     major==6 && minor==0 ? "Windows Vista（対応範囲外）" :
                     major==5 ? "Windows XP（対応範囲外）" :
                     major==10 && build>=22000 ? "Windows 11" :
                     major==10 ? "Windows 10" : "未確認（Windows Version "+major+"."+minor+"."+build+"）";
            return name+" (build "+build+")";
        }
        /// <summary>
        /// Diagnosis needs 8.1 or major 10, which includes Windows 11; apps need major 10.
        /// </summary>
        public static bool SupportsDiagnostic(int major,int minor){ return major==10 || (major==6 && minor==3); }
        public static bool SupportsApps(int major){ return major==10; }
    }

    public sealed class SampleResult
    {
        public string Code { get; set; }="X";
        public string Reason { get; set; }="未実施";
        public double ElapsedMs { get; set; }
        public double ListMs { get; set; }
        public double SearchMs { get; set; }
        public double WriteMs { get; set; }
        public double ReadMs { get; set; }
        public string ResidualPath { get; set; }
        public string ToDisplay()
        {
            // The per-step times appear only when Code equals the completed label, and a non-null
            // ResidualPath adds the cleanup line.
            return "サンプル判定 "+Code+"："+Reason
                +"\n全体: "+ElapsedMs.ToString("F3")+" ms"
                +(Code=="完了"?"\n一覧生成: "+ListMs.ToString("F3")+" ms / 検索: "+SearchMs.ToString("F3")+" ms / 一時保存: "+WriteMs.ToString("F3")+" ms / 再読込: "+ReadMs.ToString("F3")+" ms":"")
                +(ResidualPath==null?"":"\n片付け未完了。生成物の場所: "+ResidualPath);
        }
    }

    public static class PerformanceGrade
    {
        public static string Evaluate(PcReadout pc, SampleResult sample)
        {
            // The checks run in order: an unsupported OS, a missing sample, an unfinished sample
            // and missing measurements each return a message without a grade.
            if(!pc.DiagnosticSupported) return "PC性能の暫定判定: 対象外。OS条件を確認してください。";
            if(sample==null) return "PC性能の暫定判定: サンプル未実施。実行後にA〜Dを表示します。";
            if(sample.Code!="完了") return "PC性能の暫定判定: 保留（サンプル"+sample.Code+"）。未実施・失敗をEにしません。";
            if(!pc.LogicalCores.HasValue || !pc.TotalMemoryMiB.HasValue || !pc.AvailableMemoryMiB.HasValue || !pc.SampleDiskFreeMiB.HasValue)
                return "PC性能の暫定判定: 未確認。必要な測定値が不足しています。Eとは判定しません。";
            int cores=pc.LogicalCores.Value;
            long total=pc.TotalMemoryMiB.Value, available=pc.AvailableMemoryMiB.Value, free=pc.SampleDiskFreeMiB.Value;
            double ms=sample.ElapsedMs;
            // All five conditions of a tier must hold and the first matching tier wins, otherwise
            // the grade is D. For example, 4 cores, 8192 MiB total, 3000 available, 15000 free and
            // 800 ms fail A on cores and pass B.
            string grade=(cores>=8 && total>=16384 && available>=4096 && free>=20480 && ms<=250)?"A"
                :(cores>=4 && total>=8192 && available>=2048 && free>=10240 && ms<=1000)?"B"
                :(cores>=2 && total>=4096 && available>=1024 && free>=5120 && ms<=3000)?"C":"D";
            return "PC性能の暫定判定: "+grade+"（論理コア・総/使用可能メモリ・一時保存先の空き容量・模擬操作時間から判定）。"
                +(grade=="D"?"注意点を確認し、利用するかはユーザーが判断してください。":"実アプリの動作保証ではありません。")
                +" 基準は内部検証用で、複数PCによる校正と正式承認前です。";
        }
    }
}
