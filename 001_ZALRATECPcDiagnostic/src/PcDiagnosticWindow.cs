using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZALRATEC.PcDiagnostic
{
    /// <summary>PC診断の本体の窓。読み取り結果を出し、サンプルを試せる。</summary>
    public sealed class PcDiagnosticWindow:Window
    {
        readonly PcReadout pc;
        readonly TextBox text=new TextBox{IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        readonly Button sample=new Button{Content="サンプルを試す",Padding=new Thickness(14,6,14,6),Margin=new Thickness(0,0,8,0)};
        readonly Button cancel=new Button{Content="中止",Padding=new Thickness(14,6,14,6),IsEnabled=false};
        CancellationTokenSource cts;

        public PcDiagnosticWindow()
        {
            Title="ZALRATEC PC診断"; Width=720; Height=620; WindowStartupLocation=WindowStartupLocation.CenterScreen;
            var recovered=SafeSample.RecoverResidualRuns();
            pc=PcProbe.Read();
            text.Text=recovered+"\n\n"+pc.ToDisplay();
            // The sample is offered only when the OS is known and within the diagnostic range, as the readout text says.
            sample.IsEnabled=!pc.Os.StartsWith("未確認",StringComparison.Ordinal) && pc.DiagnosticSupported;
            sample.Click+=delegate{RunSample();};
            cancel.Click+=delegate{cts.Cancel();};
            var buttons=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,0,0,10)};
            buttons.Children.Add(sample); buttons.Children.Add(cancel);
            var root=new DockPanel{Margin=new Thickness(16)};
            DockPanel.SetDock(buttons,Dock.Top);
            // text is added last so it fills the space left by the docked rows.
            root.Children.Add(buttons); root.Children.Add(text);
            Content=root;
            BrilevioQuestionClient.AttachButton(this,"PcDiagnosticWindow");
        }

        /// <summary>
        /// The sample runs on a worker thread. A completed sample finishes the diagnosis and
        /// writes the mark the broker reads.
        /// </summary>
        async void RunSample()
        {
            sample.IsEnabled=false; cancel.IsEnabled=true;
            cts=new CancellationTokenSource();
            var token=cts.Token;
            var result=await Task.Run(()=>SafeSample.Run(token));
            cancel.IsEnabled=false; sample.IsEnabled=true;
            text.Text=pc.ToDisplay(false,result)+"\n"+result.ToDisplay();
            if(result.Code=="完了") DiagnosisDoneMark.Write(BrilevioHandoffReceiver.Current,DateTimeOffset.UtcNow);
        }
    }
}
