/*
 * Shows the date with its weekday and the time in hours and minutes, in a dot font with a blue
 * glow. The first Tick on Loaded refreshes the text and sets the timer to fire just after the next
 * minute starts, and each later Tick does the same; Unloaded stops it. Now can be replaced to
 * control the shown time, and the font is looked up beside the program and cached for all badges.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace LandeRia.Wpf.Controls
{
    public partial class BrilevioClockBadge : UserControl
    {
        /// <summary>
        /// Indexed by DayOfWeek, where Sunday is 0.
        /// </summary>
        static readonly string[] Week = { "日", "月", "火", "水", "木", "金", "土" };

        /// <summary>
        /// Shared by all badges and set on the first read of DotFont.
        /// </summary>
        static FontFamily dotFont;

        readonly DispatcherTimer timer = new DispatcherTimer();
        public Func<DateTime> Now { get; set; } = () => DateTime.Now;

        public BrilevioClockBadge()
        {
            InitializeComponent();

            DateText.FontFamily = TimeText.FontFamily = DotFont;

            timer.Tick += (_, _) => Tick();
            Loaded += (_, _) => Tick();
            Unloaded += (_, _) => timer.Stop();
            Refresh();
            ApplyGlow();
        }

        /// <summary>
        /// A Monday at 9:05 gives the weekday 月 and the time "09:05".
        /// </summary>
        public static (string date, string time) Format(DateTime at) =>
            ($"{at:yyyy.MM.dd}（{Week[(int)at.DayOfWeek]}）", $"{at:HH:mm}");

        public string Shown => DateText.Text + " " + TimeText.Text;

        public void Refresh()
        {
            var (date, time) = Format(Now());
            DateText.Text = date;
            TimeText.Text = time;
            ToolTip = date + " " + time;
        }

        void Tick()
        {
            Refresh();
            var now = Now();
            // At 12:34:20.300 the interval is 40 s − 300 ms + 50 ms = 39.75 s, so the next tick
            // lands at 12:35:00.050.
            timer.Interval = TimeSpan.FromSeconds(60 - now.Second)
                             - TimeSpan.FromMilliseconds(now.Millisecond)
                             + TimeSpan.FromMilliseconds(50);  // 次の分に入った直後にうつ
            timer.Start();
        }

        void ApplyGlow()
        {
            Capsule.Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(0x3F, 0x7D, 0xFF), BlurRadius = 16, ShadowDepth = 0, Opacity = 0.6
            };
        }

        public static FontFamily DotFont => dotFont ??= LoadDotFont();

        /// <summary>
        /// Checks the disk again on every read, unlike the cached DotFont.
        /// </summary>
        public static bool DotFontAvailable => FontFile() != null;

        static string FontFile()
        {
            foreach (var dir in new[] { Path.Combine(AppContext.BaseDirectory, "Fonts"),
                                        Path.Combine(AppContext.BaseDirectory, "Theme", "Fonts") })
            {
                var path = Path.Combine(dir, "DotGothic16-Regular.ttf");
                if (File.Exists(path)) return path;
            }
            return null;
        }

        static FontFamily LoadDotFont()
        {
            var file = FontFile();
            // Without the font file, named system fonts are used instead.
            if (file == null) return new FontFamily("Consolas, Yu Gothic UI");

            // フォントのあるフォルダから DotGothic16 を読み、字がなければ Consolas などへ落とす。
            return new FontFamily(new Uri(Path.GetDirectoryName(file) + Path.DirectorySeparatorChar),
                                  "./#DotGothic16, Consolas, Yu Gothic UI");
        }
    }
}
