/*
 * Builds, sends and reports questions and bug reports to an improvements endpoint. AttachButton
 * adds a button to a host window, and its click opens BrilevioQuestionWindow. Send in that window
 * reads the current session, then calls Build, Post and Describe in that order. Post returns a
 * response object, or null on any failure, and Describe turns that into the message shown and an
 * ok flag that decides whether the window closes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Net;

namespace ZALRATEC.PcDiagnostic
{
    public static class BrilevioQuestionClient
    {
        /// <summary>
        /// Character limit for the body: Build truncates to it and the window's text box uses it as
        /// MaxLength, so a change here affects both.
        /// </summary>
        public const int MaxBody=4000;
        public static BrilevioImprovementRequest Build(BrilevioSession s,string screenId,string screenName,string category,string body,DateTime nowUtc,Guid operationId,string appVersion)
        {
            var text=body??"";
            // A null body becomes empty, and longer text is cut rather than rejected; for example,
            // 4500 characters are sent as the first 4000.
            if(text.Length>MaxBody) text=text.Substring(0,MaxBody);
            return new BrilevioImprovementRequest
            {
                SessionHandle=s.SessionHandle,TenantId=s.TenantId.ToString("D"),UserId=s.UserId.ToString("D"),DeviceId=s.DeviceId.ToString("D"),
                OperationId=operationId.ToString("N"),ProductId="pc-diagnostic",ScreenId=screenId,
                OccurredAtUtc=DateTime.SpecifyKind(nowUtc,DateTimeKind.Utc).ToString("o",CultureInfo.InvariantCulture),
                Category=category=="不具合"?"不具合":"質問",Body=text,AppName="PC診断",ScreenName=screenName,AppVersion=appVersion
            };
        }
        public static string ToJson(BrilevioImprovementRequest r)
        {
            using(var m=new MemoryStream()){new DataContractJsonSerializer(typeof(BrilevioImprovementRequest)).WriteObject(m,r);return Encoding.UTF8.GetString(m.ToArray());}
        }
        public static BrilevioImprovementResponse ParseResponse(string json)
        {
            // Returns null instead of throwing on malformed JSON, on a reply of the wrong shape or
            // on a null string.
            try{using(var m=new MemoryStream(Encoding.UTF8.GetBytes(json))){return new DataContractJsonSerializer(typeof(BrilevioImprovementResponse)).ReadObject(m) as BrilevioImprovementResponse;}}
            catch{return null;}
        }
        public const string SessionDenied="ログインを確かめられないため送れませんでした。共通ログインからアプリを開き直してください。";
        public const string InvalidRequest="送る内容を確かめられませんでした（長すぎる・空など）。内容を見直してください。";
        public const string NetworkError="NWSサーバーにつながらないため送れませんでした。つながってから、もう一度送ってください。";
        public const string EmptyBody="送る内容を書いてください。";

        /// <summary>
        /// ok is true only for a non-null response with Allowed set, and then the server's message
        /// is returned. Otherwise the checks run in order: null means no usable reply, the two
        /// known codes map to fixed texts, a non-blank server message is prefixed, and anything
        /// else shows the code in brackets.
        /// </summary>
        public static string Describe(BrilevioImprovementResponse r, out bool ok)
        {
            ok=r!=null && r.Allowed;
            if(ok) return r.Message??"";
            if(r==null) return NetworkError;
            if(r.Code=="SESSION_DENIED") return SessionDenied;
            if(r.Code=="INVALID_REQUEST") return InvalidRequest;
            if(!string.IsNullOrWhiteSpace(r.Message)) return "送れませんでした："+r.Message;
            return "送れませんでした（"+r.Code+"）。";
        }

        /// <summary>A12本体の版。</summary>
        public static string AppVersion
        { get { return typeof(BrilevioQuestionClient).Assembly.GetName().Version.ToString(); } }

        public static BrilevioImprovementResponse Post(string serverUrl, BrilevioImprovementRequest r)
        {
            try
            {
                // TLS1.0 以下の協議で弾かれるのを防ぐ（ZALRATEC は旧 .NET 基盤）。
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var request=(HttpWebRequest)WebRequest.Create(serverUrl.TrimEnd('/')+"/api/v3/improvements");
                request.Method="POST"; request.ContentType="application/json; charset=utf-8";
                request.Accept="application/json"; request.Timeout=20000;
                var body=Encoding.UTF8.GetBytes(ToJson(r));
                using(var stream=request.GetRequestStream()) stream.Write(body,0,body.Length);
                HttpWebResponse response;
                try{response=(HttpWebResponse)request.GetResponse();}
                catch(WebException wex) when(wex.Response is HttpWebResponse hr){response=hr;}
                using(response)
                using(var reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8))
                    return ParseResponse(reader.ReadToEnd());
            }
            catch{return null;}
        }

        /// <summary>質問ボタンをウィンドウ本体の下部に足す。</summary>
        public static void AttachButton(Window w,string screenId)
        {
            if(BrilevioHandoffReceiver.Current==null)return;
            var panel=w.Content as DockPanel; if(panel==null)return;
            var b=new Button{Content="質問",Padding=new Thickness(14,6,14,6),Margin=new Thickness(0,10,0,0),HorizontalAlignment=HorizontalAlignment.Left};
            AutomationProperties.SetAutomationId(b,"ZALRATEC-QUESTION");
            DockPanel.SetDock(b,Dock.Bottom);
            b.Click+=delegate{new BrilevioQuestionWindow(screenId){Owner=w}.ShowDialog();};
            // Inserting first with Dock.Bottom lets the button claim the bottom strip before the
            // other children are laid out, and it leaves the panel's last, filling child
            // unchanged.
            panel.Children.Insert(0,b);
        }
    }

    /// <summary>質問送信の小窓。入口は「質問」ボタンだけ。</summary>
    public sealed class BrilevioQuestionWindow:Window
    {
        readonly string screenId;
        readonly RadioButton question=new RadioButton{Content="質問",IsChecked=true,Margin=new Thickness(0,0,16,0)};
        readonly RadioButton bug=new RadioButton{Content="不具合"};
        readonly TextBox text=new TextBox{AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=140,MaxLength=BrilevioQuestionClient.MaxBody,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        readonly Button send=new Button{Content="送る",Padding=new Thickness(14,6,14,6),Margin=new Thickness(0,0,8,0)};

        public BrilevioQuestionWindow(string screenId)
        {
            this.screenId=screenId;
            Title="ZALRATEC 質問"; Width=480; Height=340; WindowStartupLocation=WindowStartupLocation.CenterOwner;
            var kind=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,0,0,8)};
            kind.Children.Add(question); kind.Children.Add(bug);
            var close=new Button{Content="閉じる",Padding=new Thickness(14,6,14,6)}; close.Click+=delegate{Close();};
            send.Click+=delegate{Send();};
            var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,10,0,0)};
            buttons.Children.Add(send); buttons.Children.Add(close);
            var root=new DockPanel{Margin=new Thickness(16)};
            DockPanel.SetDock(kind,Dock.Top); DockPanel.SetDock(buttons,Dock.Bottom);
            // The text box is added last so that, with the DockPanel's default LastChildFill, it
            // takes the space left between the kind row and the buttons.
            root.Children.Add(kind); root.Children.Add(buttons); root.Children.Add(text);
            Content=root;
        }

        void Send()
        {
            var s=BrilevioHandoffReceiver.Current;
            if(s==null){MessageBox.Show(this,BrilevioQuestionClient.SessionDenied,"ZALRATEC 質問");return;}
            if(text.Text.Trim().Length==0){MessageBox.Show(this,BrilevioQuestionClient.EmptyBody,"ZALRATEC 質問");return;}
            if(string.IsNullOrWhiteSpace(s.ServerUrl)){MessageBox.Show(this,BrilevioQuestionClient.NetworkError,"ZALRATEC 質問");return;}
            send.IsEnabled=false; // 二重送信を防ぐ
            try
            {
                // The owner's title is used as the screen name, so Owner must be set before Send
                // runs, as AttachButton does.
                var r=BrilevioQuestionClient.Build(s,screenId,Owner.Title,bug.IsChecked==true?"不具合":"質問",text.Text,DateTime.UtcNow,Guid.NewGuid(),BrilevioQuestionClient.AppVersion);
                // Post runs synchronously on the UI thread, so the window does not respond until
                // the reply or the 20 000 ms timeout arrives.
                bool ok; var message=BrilevioQuestionClient.Describe(BrilevioQuestionClient.Post(s.ServerUrl,r),out ok);
                MessageBox.Show(this,message,"ZALRATEC 質問");
                // Only an accepted request closes the window; on failure the text stays so the
                // user can resend.
                if(ok)Close();
            }
            finally{send.IsEnabled=true;}
        }
    }
}
