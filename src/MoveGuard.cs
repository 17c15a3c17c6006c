/*
 * Polls for a visible top-level window whose trimmed title equals TITLE and remembers its
 * rectangle. Once the rectangle has stayed unchanged for SETTLE ms after a change, it redraws the
 * window once. A named mutex keeps this to one instance per session, and the loop returns after
 * the timeouts described in the header.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

// いたずら姫 移動ガード
//
// ゲームウィンドウの位置・サイズを監視し、動いたあと静止したら
// RedrawWindow で描画を再同期する。
// ゲームが現れないまま待ち上限を過ぎるか、一度出たゲームが消えて
// しばらく戻らなければ終了する。
internal static class MoveGuard
{
    const string TITLE = "いたずら姫";
    const uint RDW = 0x0001 | 0x0004 | 0x0080;       // INVALIDATE | ERASE | ALLCHILDREN
    const int POLL = 150;
    const int SETTLE = 350;                          // 最後に動いてから、停止と見る静止時間
    const uint EXIT_GONE_MS = 10000;                 // 一度出たゲームが消えてこのまま
    const uint EXIT_WAIT_MS = 300000;                // ゲームが現れるまで待つ上限

    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr l);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowTextW(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] static extern bool RedrawWindow(IntPtr h, IntPtr r, IntPtr rg, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateMutexW(IntPtr a, bool b, string name);
    delegate bool EnumProc(IntPtr h, IntPtr l);
    struct RECT { public int L, T, R, B; }

    // タイトルが一致する最初の可視トップレベル窓を返す。
    static IntPtr FindGame()
    {
        IntPtr found = IntPtr.Zero;
        EnumWindows(delegate(IntPtr h, IntPtr l)
        {
            if (found != IntPtr.Zero || !IsWindowVisible(h)) return true;
            var sb = new StringBuilder(256);
            GetWindowTextW(h, sb, 256);
            // Enumeration stops when the callback returns false, so the first match wins.
            if (sb.ToString().Trim() == TITLE) { found = h; return false; }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    static void Main()
    {
        // 二重起動防止。重複起動は望まれないものなので何もせず抜ける。
        CreateMutexW(IntPtr.Zero, false, @"Local\itazura_moveguard");
        // 183 is ERROR_ALREADY_EXISTS, which means another instance already created the mutex.
        if (Marshal.GetLastWin32Error() == 183) return;

        bool haveLast = false;
        int lL = 0, lT = 0, lR = 0, lB = 0;
        // This value is read only while settleH is set, and that happens only after a move has
        // assigned settleAt.
        int settleAt = -1;
        IntPtr settleH = IntPtr.Zero;
        bool everSeen = false;

        int lastSeen = Environment.TickCount;
        while (true)
        {
            IntPtr h = FindGame();
            if (h == IntPtr.Zero)
            {
                // Clearing both values makes a returning window count as moved, so it needs a
                // fresh settle period.
                haveLast = false;
                settleH = IntPtr.Zero;
                // The uint cast of the int difference keeps elapsed correct across a TickCount
                // wraparound.
                uint elapsed = (uint)(Environment.TickCount - lastSeen);
                if (everSeen ? elapsed >= EXIT_GONE_MS : elapsed >= EXIT_WAIT_MS) return;
                Thread.Sleep(500);
                continue;
            }
            everSeen = true;
            lastSeen = Environment.TickCount;

            RECT r;
            GetWindowRect(h, out r);
            // The first sighting always counts as a move, which starts the settle timer.
            bool moved = !haveLast || r.L != lL || r.T != lT || r.R != lR || r.B != lB;
            if (moved)
            {
                haveLast = true;
                lL = r.L; lT = r.T; lR = r.R; lB = r.B;
                settleAt = Environment.TickCount;
                settleH = h;
            }
            else if (settleH == h && (uint)(Environment.TickCount - settleAt) >= SETTLE)
            {
                // This runs only when settleH still matches, which means no redraw has happened
                // since the last move. With POLL 150 and SETTLE 350, it fires on the third
                // unchanged poll.
                RedrawWindow(h, IntPtr.Zero, IntPtr.Zero, RDW);
                // Clearing settleH limits each stop to exactly one redraw.
                settleH = IntPtr.Zero;
            }
            Thread.Sleep(POLL);
        }
    }
}
