using System;
using System.Windows;

namespace ZALRATEC.PcDiagnostic
{
    public static class Program
    {
        /// <summary>
        /// 共通ログインから開かれたときはハンドオフを受け取ってから窓を出す。ZIP から単独で開いたときは受け取らない。
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            BrilevioHandoffReceiver.Current=BrilevioHandoffReceiver.Receive(args);
            new Application().Run(new PcDiagnosticWindow());
        }
    }
}
