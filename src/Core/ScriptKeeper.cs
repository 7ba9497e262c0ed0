/*
 * Decides on each game frame whether to wait, probe the page, or reinstall the page script. The
 * caller runs Tick, sends what it asks for, calls ProbeSent after sending a probe, and passes the
 * page's answer to TakeReply. The game thread and the render thread share only _reply, through
 * Volatile and Interlocked. _nextCheckAt, _isAwaitingReply and _silentProbes are used by the game
 * thread alone.
 */
using System.Threading;

namespace FullQueue.Core;

/// <summary>
/// Keeps the planning page script in the web UI. The call that runs it goes once, when
/// the web view finishes loading, so a page replaced later is left without it. Each check
/// asks the page if the script ran and installs it only when the page stays silent.
/// </summary>
public sealed class ScriptKeeper
{
    public const long CheckMs = 2000L;
    public const long FirstCheckMs = 700L;
    /// <summary>
    /// With 2000 ms checks, an unanswered probe sent at t brings installs at t+2000, t+4000 and
    /// t+6000 only if every check stays silent. The install comes at the third of those checks,
    /// about six seconds after the first silent probe.
    /// </summary>
    public const int SilentProbesBeforeInstall = 3;

    private const string RunningReply = "slfq:on";
    public const string ProbeScript = "window.__slfullqueue?'slfq:on':'slfq:off'";

    /// <summary>
    /// These are the reply states held in _reply. NoReply means no answer has arrived since the
    /// last check took one.
    /// </summary>
    private const int NoReply = 0;
    private const int Running = 1;
    private const int Missing = 2;

    private long _nextCheckAt;
    private bool _isAwaitingReply;
    private int _silentProbes;
    private int _reply;        // written by the render thread, read by the game thread

    public ScriptKeeper(long nowMs)
    {
        // The first check comes sooner than the later two-second ones, so a page that loaded
        // without the script is found quickly.
        _nextCheckAt = nowMs + FirstCheckMs;
    }

    /// <summary>
    /// Called in the game's Update. What it returns is what the caller sends: nothing to
    /// wait for, run the probe, or install the script.
    /// </summary>
    public ScriptStep Tick(long nowMs)
    {
        // A reply decides faster than the next check, so the page is not left without the
        // script for two seconds after it goes.
        if (Volatile.Read(ref _reply) == Missing && Interlocked.CompareExchange(ref _reply, NoReply, Missing) == Missing)
        {
            // The compare-exchange uses up the Missing reply, so a single reply leads to at most
            // one install.
            return Install();
        }

        if (nowMs < _nextCheckAt)
        {
            return ScriptStep.Wait;
        }

        // The next check is set before deciding, so Install and Probe both wait a full interval
        // before the next probe.
        _nextCheckAt = nowMs + CheckMs;

        // The exchange reads the reply and clears it in one step. A Running reply resets the
        // silence count, so only consecutive silent checks add up.
        if (Interlocked.Exchange(ref _reply, NoReply) == Running)
        {
            _silentProbes = 0;
        }
        else if (_isAwaitingReply && ++_silentProbes >= SilentProbesBeforeInstall)
        {
            return Install();
        }

        // If the caller never calls ProbeSent after this Probe, the next check does not count as
        // silent.
        _isAwaitingReply = false;
        return ScriptStep.Probe;
    }

    public void ProbeSent()
    {
        _isAwaitingReply = true;
    }

    public void TakeReply(string reply)
    {
        // Any answer without the running text, null included, counts as Missing, and the next Tick
        // then installs.
        Volatile.Write(ref _reply, reply != null && reply.Contains(RunningReply) ? Running : Missing);
    }

    private ScriptStep Install()
    {
        _isAwaitingReply = false;
        _silentProbes = 0;
        return ScriptStep.Install;
    }
}
