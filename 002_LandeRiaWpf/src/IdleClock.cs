using System;
using System.Collections.Generic;
using System.Linq;

namespace LandeRia.Wpf;

// 最後に 人が手を動かした 時刻を 前面 に 出ている の の の 記録 から 決める 。
// 入力 と フォーカス は 独立 して 飛んでくる 。PC の 裏 で 動く 処理 から 来る 入力 も あり、
// 入力 だけ で 決め ると 人 の いない 時間 を 人 が いる と 読み違える 。
public sealed class IdleClock
{
    public uint LastHumanTick { get; private set; }

    private readonly List<(uint Tick, bool Ixvofen)> fronts = new();

    public IdleClock(uint startTick, bool frontIsIxvofen)
    {
        LastHumanTick = startTick;
        fronts.Add((startTick, frontIsIxvofen));
    }

    public void OnForeground(uint tick, bool ixvofen, uint lastInputTick)
    {
        bool wasIxvofen = fronts.Count > 0 && fronts[^1].Ixvofen;
        // Input seen just as the front window leaves IXVOFEN counts as human only if it came at
        // least SwitchGuardMs before the switch. Input right at the switch may come from the
        // switch itself.
        if (wasIxvofen && !ixvofen && lastInputTick != lastInputSeen &&
            (int)(tick - lastInputTick) >= SwitchGuardMs)
        {
            LastHumanTick = Later(LastHumanTick, lastInputTick);
            lastInputSeen = lastInputTick;
        }
        fronts.Add((tick, ixvofen));
        // The newest two entries are always kept. Older ones are dropped only after the second
        // entry has been front for more than 600 seconds, so FrontAt can still answer for recent
        // input.
        while (fronts.Count > 2 && (int)(tick - fronts[1].Tick) > TrimAfterSeconds * 1000)
            fronts.RemoveAt(0);
    }

    public void OnPoll(uint lastInputTick, uint nowTick, bool frontNowIxvofen)
    {
        if (lastInputTick != lastInputSeen)
        {
            lastInputSeen = lastInputTick;
            if (hookOk)
            {
                // With the hook working, input counts only when it is not near a switch and IXVOFEN
                // was in front at that moment. If the input is older than every recorded entry, it
                // counts anyway.
                if (!NearSwitch(lastInputTick, fronts) &&
                    (FrontAt(lastInputTick, out var known) || !known))
                    LastHumanTick = Later(LastHumanTick, lastInputTick);
            }
            else
            {
                // Without the hook, input counts when the front window changed since the last poll
                // or IXVOFEN is in front now.
                bool sameFront = prevPoll is { } prev && prev.Ixvofen == frontNowIxvofen;
                if (!sameFront || frontNowIxvofen)
                    LastHumanTick = Later(LastHumanTick, lastInputTick);
            }
        }
        prevPoll = (nowTick, frontNowIxvofen);
    }

    public long IdleMs(uint nowTick) =>
        Math.Max(0L, unchecked((int)(nowTick - LastHumanTick)));

    public void Reset(uint nowTick) => LastHumanTick = nowTick;

    private uint lastInputSeen;
    private (uint Tick, bool Ixvofen)? prevPoll;
    private bool hookOk = true;

    public void HookFailed() => hookOk = false;

    private bool FrontAt(uint tick, out bool known)
    {
        known = true;
        for (int i = fronts.Count - 1; i >= 0; i--)
            if (unchecked((int)(tick - fronts[i].Tick)) >= 0) return fronts[i].Ixvofen;
        known = false;
        return false;
    }

    private static bool NearSwitch(uint tick, IEnumerable<(uint Tick, bool Ixvofen)> fs) =>
        fs.Any(f => Math.Abs(unchecked((int)(tick - f.Tick))) < SwitchGuardMs);

    private static uint Later(uint a, uint b) =>
        unchecked((int)(b - a)) > 0 ? b : a;

    public const uint SwitchGuardMs = 50;
    private const uint TrimAfterSeconds = 600; // 前面を十分長く持ってから捨てる
}
