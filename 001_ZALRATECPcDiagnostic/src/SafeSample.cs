/*
 * Runs a small timed workload inside a per-run temporary directory, then removes only what it can
 * prove it created. RunCore checks free space and link status, creates a GUID-named run directory
 * with an owner marker, then builds, searches, writes and rereads a sample list, recording each
 * timing in a SampleResult. Cleanup at the end of a run and later through RecoverResidualRuns both
 * go through TryCleanOwnedRun, which deletes only directories whose name, marker and contents
 * match what RunCore writes; anything else is reported as a residual path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
namespace ZALRATEC.PcDiagnostic
{
    public static class SafeSample
    {
        /// <summary>
        /// Public entry point: uses the real temp directory and free space, with no injected
        /// failures.
        /// </summary>
        public static SampleResult Run(CancellationToken token)
        {
            return RunCore(token, null, false, false, null);
        }
        /// <summary>
        /// The extra parameters let callers substitute free space, root and failure points; null or
        /// false keeps the real behaviour.
        /// </summary>
        internal static SampleResult RunCore(CancellationToken token, long? testAvailableBytes, bool testFailAfterStart, bool testLeaveUnknownFile, string testRoot, Action<string> testAfterWrite = null, Action testBeforeMarker = null)
        {
            SampleResult result = new SampleResult();
            string dir = null;
            string root = null;
            bool started = false;
            // The starting priority is captured before the try so the finally block can restore it
            // even when setup fails.
            bool ownedDirCreated = false; var th = Thread.CurrentThread; var oldPrio = th.Priority;
            try
            {
                token.ThrowIfCancellationRequested();
                string tmp = Path.GetTempPath();
                root = testRoot ?? Path.Combine(tmp, "IXVOFEN-ZALRATEC-Sample");
                var drive = new DriveInfo(Path.GetPathRoot(tmp));
                // Free space on the temp drive must reach 32 MiB; for example 33,554,431 bytes
                // returns a reason and the run stops before anything is created.
                string preflight = CheckPreflight(testAvailableBytes ?? drive.AvailableFreeSpace);
                if (preflight != null) return NotRun(preflight);
                // A root that is a reparse point, such as a symbolic link or junction, is refused
                // so files cannot land outside the intended folder.
                if (Directory.Exists(root) && (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) return NotRun("専用一時領域がリンク先を指しています。安全を確認できないため実行しません。");
                Directory.CreateDirectory(root);
                // The "N" format yields 32 hex digits with no hyphens, exactly the name shape
                // TryCleanOwnedRun later accepts.
                dir = Path.Combine(root, Guid.NewGuid().ToString("N"));
                if (Directory.Exists(dir) || File.Exists(dir)) return NotRun("専用領域の実行IDが既存データと重複しました。上書きせず中止します。");
                Directory.CreateDirectory(dir);
                ownedDirCreated = true;
                if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) return NotRun("専用領域を安全に確保できません。");
                if (testBeforeMarker != null) testBeforeMarker();
                // The marker text embeds the directory's own name; TryCleanOwnedRun deletes
                // nothing unless owner.txt holds exactly this string.
                byte[] marker = System.Text.Encoding.ASCII.GetBytes("IXVOFEN-ZALRATEC-v1:" + Path.GetFileName(dir));
                using (var mf = new FileStream(Path.Combine(dir, "owner.txt"), FileMode.CreateNew, FileAccess.Write, FileShare.None)) mf.Write(marker, 0, marker.Length);
                th.Priority = ThreadPriority.BelowNormal;
                var total = Stopwatch.StartNew();
                long memBefore = GC.GetTotalMemory(false);
                // started separates failures before the workload, reported with code X, from
                // failures during it, reported as stopped or failed.
                started = true;
                if (testFailAfterStart) throw new System.IO.IOException("injected sample failure");
                if (testLeaveUnknownFile) File.WriteAllText(Path.Combine(dir, "unknown.txt"), "test only");
                var sw = Stopwatch.StartNew();
                string[] list = Enumerable.Range(0, 100).Select(i => "項目" + i.ToString("D3") + ",値" + i).ToArray();
                sw.Stop(); result.ListMs = sw.Elapsed.TotalMilliseconds; token.ThrowIfCancellationRequested();
                sw.Restart();
                // Names run from 項目000 to 項目099, so "項目05" matches 項目050 through 項目059: exactly 10
                // hits, and any other count means the search misbehaved.
                var hits = list.Where(x => x.Contains("項目05")).ToArray();
                sw.Stop(); result.SearchMs = sw.Elapsed.TotalMilliseconds;
                if (hits.Length != 10) throw new InvalidOperationException("検索結果の照合に失敗");
                // The file content is the 100 lines joined by newlines plus one trailing line, and
                // must stay under 16 MiB.
                byte[] expected = System.Text.Encoding.UTF8.GetBytes(string.Join("\n", list) + "\n入力確認");
                if (expected.Length > 16 * 1024 * 1024) throw new InvalidOperationException("一時保存量の上限");
                string p = Path.Combine(dir, "sample.txt");
                sw.Restart();
                using (var fs = new FileStream(p, FileMode.CreateNew, FileAccess.Write, FileShare.None)) fs.Write(expected, 0, expected.Length);
                sw.Stop(); result.WriteMs = sw.Elapsed.TotalMilliseconds;
                if (testAfterWrite != null) testAfterWrite(dir);
                token.ThrowIfCancellationRequested(); sw.Restart(); byte[] actual = File.ReadAllBytes(p); sw.Stop(); result.ReadMs = sw.Elapsed.TotalMilliseconds;
                token.ThrowIfCancellationRequested(); if (!expected.SequenceEqual(actual)) throw new InvalidOperationException("保存・再読込結果が不一致");
                // GC.GetTotalMemory(false) does not force a collection, so this 64 MiB growth
                // check is approximate.
                if (GC.GetTotalMemory(false) - memBefore > 64L * 1024 * 1024) throw new InvalidOperationException("サンプルの追加メモリ上限");
                total.Stop(); result.Code = "完了"; result.Reason = "一覧100件・検索・入力・専用領域への保存・再読込に成功。アプリ全体の利用可否を保証しません。"; result.ElapsedMs = total.Elapsed.TotalMilliseconds;
                // A successful run longer than 30 seconds is downgraded to stopped, so no
                // performance judgement is made from its timings.
                if (total.Elapsed > TimeSpan.FromSeconds(30)) { result.Code = "中止"; result.Reason = "30秒の上限を超えたため性能判定は保留。"; }
            }
            catch (OperationCanceledException) { result.Code = started ? "中止" : "X"; result.Reason = started ? "サンプルを中止しました。PC性能の判定はしません。" : "実行前に中止しました。サンプルは未実施です。"; }
            catch (UnauthorizedAccessException) { result.Code = started ? "失敗" : "X"; result.Reason = "専用一時領域への操作権限がありません。管理者権限へ変更せず、保存先の設定を確認してください。"; }
            catch (IOException) { result.Code = started ? "失敗" : "X"; result.Reason = root != null && File.Exists(root) ? "専用一時領域の位置に既存ファイルがあります。上書きせず中止しました。" : "専用一時領域を安全に使用できません。空き容量と他のプログラムの使用状況を確認してください。"; }
            catch (Exception ex) { result.Code = started ? "失敗" : "X"; result.Reason = (started ? "サンプル実行中" : "実行前の安全確認中") + "に失敗（" + ex.GetType().Name + "）。PC性能の判定はしません。"; }
            finally
            {
                // Priority is restored first; if that fails the result becomes X regardless of how
                // the workload went.
                try { th.Priority = oldPrio; }
                catch { result.Code = "X"; result.Reason = "処理優先度を元へ戻せませんでした。PC性能は判定しません。"; }
                if (dir != null)
                {
                    try
                    {
                        // An empty owned directory is removed directly; otherwise TryCleanOwnedRun
                        // must accept its contents, so for example a leftover unknown.txt makes it
                        // refuse and the path is reported.
                        if (ownedDirCreated && Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0 && (File.GetAttributes(dir) & FileAttributes.ReparsePoint) == 0) Directory.Delete(dir);
                        else if (ownedDirCreated && Directory.Exists(dir) && !TryCleanOwnedRun(dir)) result.ResidualPath = dir;
                    }
                    catch { result.ResidualPath = dir; }
                    // A residual directory overrides any earlier code, even a completed run, with
                    // the needs-action code.
                    if (result.ResidualPath != null)
                    { result.Code = "要対応"; result.Reason = "サンプルの生成物を片付けられませんでした。表示された場所を管理者へ伝えてください。既存データは自動削除していません。"; }
                }
            }
            return result;
        }
        public static string CheckPreflight(long availableBytes) { return availableBytes >= 32L * 1024 * 1024 ? null : "一時保存先の空き容量が32 MiB未満です。空き容量を確保してください。"; }
        public static string RecoverResidualRuns()
        {
            return RecoverResidualRunsCore(Path.Combine(Path.GetTempPath(), "IXVOFEN-ZALRATEC-Sample"));
        }
        /// <summary>
        /// Tries every subdirectory under the root, counting those removed and those left in place;
        /// the root path is added to the message only when something was skipped.
        /// </summary>
        internal static string RecoverResidualRunsCore(string root)
        {
            if (!Directory.Exists(root)) return "前回のサンプル残存なし。";
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) return "専用領域がリンクのため回収しません: " + root;
            int cleaned = 0, skipped = 0;
            foreach (string d in Directory.EnumerateDirectories(root))
            {
                if (TryCleanOwnedRun(d)) cleaned++; else skipped++;
            }
            return "前回のサンプル回収 " + cleaned + " 件。確認できない領域 " + skipped + " 件は削除していません。" +
                   (skipped == 0 ? "" : " 場所: " + root);
        }
        /// <summary>
        /// Deletes a run directory only when it is not a link, its name is a 32-character N-format
        /// GUID, owner.txt matches that name, and the only entries are owner.txt and sample.txt,
        /// none being links or directories; otherwise returns false and touches nothing.
        /// </summary>
        public static bool TryCleanOwnedRun(string runDir)
        {
            if (!Directory.Exists(runDir) || (File.GetAttributes(runDir) & FileAttributes.ReparsePoint) != 0) return false;
            string id = Path.GetFileName(runDir); Guid g;
            if (id.Length != 32 || !Guid.TryParseExact(id, "N", out g)) return false;
            string marker = Path.Combine(runDir, "owner.txt");
            if (!File.Exists(marker) || (File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0 ||
                File.ReadAllText(marker, System.Text.Encoding.ASCII) != "IXVOFEN-ZALRATEC-v1:" + id) return false;
            var entries = Directory.GetFileSystemEntries(runDir);
            if (entries.Any(x => Path.GetFileName(x) != "owner.txt" && Path.GetFileName(x) != "sample.txt")) return false;
            string sample = Path.Combine(runDir, "sample.txt");
            if (entries.Any(x => (File.GetAttributes(x) & FileAttributes.ReparsePoint) != 0 || Directory.Exists(x))) return false;
            // Files go first so Directory.Delete sees an empty directory; sample.txt may be absent
            // if the run stopped before writing it.
            if (File.Exists(sample)) File.Delete(sample);
            File.Delete(marker);
            Directory.Delete(runDir);
            return true;
        }
        static SampleResult NotRun(string reason) { return new SampleResult { Reason = reason }; }
    }
}
