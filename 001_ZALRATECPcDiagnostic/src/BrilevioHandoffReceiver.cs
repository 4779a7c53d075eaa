using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace ZALRATEC.PcDiagnostic
{
    /// <summary>
    /// 共通ログイン（LandeRia.Wpf.AuthenticatedAppLauncher）から一回限りのハンドオフを受け取る。
    /// 引数なしで起動したとき（ZIP から単独で開いたとき）は Current が null のまま。
    /// </summary>
    public static class BrilevioHandoffReceiver
    {
        public const string AppId="brilevio.pc-diagnostic";
        public const string ParentArg="--landeria-parent-pid";
        public const string RequestArg="--landeria-request";
        public static readonly TimeSpan HandoffWait=TimeSpan.FromSeconds(60);

        /// <summary>受け取ったセッション。受け取れなかったときは null。</summary>
        public static BrilevioSession Current { get; set; }

        /// <summary>
        /// Never throws; a missing argument, an exited parent, a pipe timeout or a refused envelope
        /// gives null.
        /// </summary>
        public static BrilevioSession Receive(string[] args)
        {
            if(!Arg(args,ParentArg,out var rawPid) || !int.TryParse(rawPid,out var parentPid) || !Arg(args,RequestArg,out var request)) return null;
            try
            {
                using(var parent=Process.GetProcessById(parentPid)) if(parent.HasExited) return null;
                using(var client=new NamedPipeClientStream(".","landeria-v2-"+parentPid+"-"+request,PipeDirection.In,PipeOptions.None,TokenImpersonationLevel.Identification))
                using(var m=new MemoryStream())
                {
                    client.Connect((int)HandoffWait.TotalMilliseconds);
                    // The broker closes the pipe after one envelope, so reading to the end gives the whole JSON.
                    client.CopyTo(m);
                    return Accept(Encoding.UTF8.GetString(m.ToArray()),parentPid,DateTime.UtcNow,BinaryHash(Process.GetCurrentProcess().MainModule.FileName));
                }
            }
            catch{return null;}
        }

        /// <summary>
        /// The checks of LandeRia.Wpf.HandoffLoginResolver: same issuer pid, this app id, contract
        /// version 2 or higher, no older than HandoffWait, and the hash of this binary. An envelope
        /// without a central session carries nothing to expose and gives null, as does a central
        /// session that is not usable now (revoked, expired or incomplete).
        /// </summary>
        internal static BrilevioSession Accept(string json,int parentPid,DateTime nowUtc,string ownHash)
        {
            try
            {
                HandoffEnvelope e;
                using(var m=new MemoryStream(Encoding.UTF8.GetBytes(json))) e=new DataContractJsonSerializer(typeof(HandoffEnvelope)).ReadObject(m) as HandoffEnvelope;
                if(e==null || e.IssuerPid!=parentPid || e.TargetAppId!=AppId || e.ContractVersion<2
                    || nowUtc-DateTime.Parse(e.IssuedAtUtc,CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal)>HandoffWait) return null;
                if(!string.Equals(e.TargetBinarySha256,ownHash,StringComparison.OrdinalIgnoreCase) || e.CentralSession==null || !e.CentralSession.IsUsable(nowUtc)) return null;
                var c=e.CentralSession;
                return new BrilevioSession{SessionHandle=c.SessionHandle,TenantId=c.TenantId,UserId=c.UserId,DeviceId=c.DeviceId,ServerUrl=Environment.GetEnvironmentVariable("BRILEVIO_SERVER_URL")};
            }
            catch{return null;}
        }

        /// <summary>
        /// Same rule as AuthenticatedAppLauncher.BinaryHash: the sibling .dll if it exists,
        /// otherwise the executable, as uppercase hex SHA-256.
        /// </summary>
        internal static string BinaryHash(string executable)
        {
            var entry=Path.ChangeExtension(executable,".dll");
            using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(File.Exists(entry)?entry:executable))).Replace("-","");
        }

        static bool Arg(string[] a,string n,out string v)
        {
            var i=Array.IndexOf(a,n);
            v=i>=0 && i+1<a.Length?a[i+1]:"";
            return v.Length>0;
        }
    }
}
