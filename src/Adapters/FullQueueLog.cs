/*
 * Sends each message to the BepInEx log, with hook failures as errors, and queues it with a UTC
 * stamp for the log file. Callers never wait: the first caller to set _isWriting starts one
 * thread-pool worker. That worker trims the file once, appends every queued line, and keeps going
 * while lines remain. _pending and _isWriting are shared across threads. _lines and _isTrimDue are
 * touched only by that single worker.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Threading;
using BepInEx.Logging;

namespace FullQueue.Adapters;

/// <summary>
/// Writes to the BepInEx log and to a file beside it, handling messages from any thread.
/// A message is stamped when it is queued and the file gets them in the order they
/// were queued. The file keeps the newest part once it grows above <see cref="TrimAboveBytes"/>.
/// </summary>
internal sealed class FullQueueLog
{
    /// <summary>
    /// For example, a 1,500,000-byte file is over this limit, so it is cut to about the last
    /// 204,800 bytes.
    /// </summary>
    private const long TrimAboveBytes = 1024 * 1024;
    private const int KeepBytes = 200 * 1024;

    private readonly ManualLogSource _bepinex;
    private readonly string _path;
    /// <summary>
    /// The delegate is made once, so queuing the worker allocates no new one.
    /// </summary>
    private readonly WaitCallback _writePending;
    private readonly ConcurrentQueue<(DateTime At, string Message)> _pending = new();
    private readonly StringBuilder _lines = new();

    private int _isWriting;
    private bool _isTrimDue = true;     // true: check once for a log left big by a previous run

    public FullQueueLog(ManualLogSource bepinex, string path)
    {
        _bepinex = bepinex;
        _path = path;
        _writePending = WritePending;
    }

    public void Write(string message)
    {
        if (Core.HookFailure.Is(message))
        {
            _bepinex.LogError(message);
        }
        else
        {
            _bepinex.LogInfo(message);
        }

        WriteFileOnly(message);
    }

    /// <summary>
    /// Lines only diagnostics use: they go to the log file, never to the BepInEx
    /// log where they could be mistaken for a failure.
    /// </summary>
    public void WriteFileOnly(string message)
    {
        _pending.Enqueue((DateTime.UtcNow, message));

        // Only the call that changes the flag from 0 to 1 schedules a worker. Other calls just
        // leave their line for it.
        if (Interlocked.CompareExchange(ref _isWriting, 1, 0) == 0)
        {
            // The stamp is of the call, not of the write; the caller never waits for the file.
            ThreadPool.UnsafeQueueUserWorkItem(_writePending, null);
        }
    }

    /// <summary>
    /// Only one write runs at a time. The flag is cleared after a pass, then another
    /// pass runs if lines queued up while the file was open, so the last one is never
    /// left waiting for the next write to arrive.
    /// </summary>
    private void WritePending(object _)
    {
        do
        {
            try
            {
                TrimOnce();
                AppendPending();
            }
            catch (Exception)
            {
                // Losing a line is better than losing the game.
            }

            Volatile.Write(ref _isWriting, 0);
        }
        while (!_pending.IsEmpty && Interlocked.CompareExchange(ref _isWriting, 1, 0) == 0);
    }

    private void AppendPending()
    {
        _lines.Clear();
        while (_pending.TryDequeue(out var line))
        {
            // The UTC stamp taken at queue time is turned into local time only when the line is
            // written.
            _lines.Append(line.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append(' ').Append(line.Message).Append(Environment.NewLine);
        }

        if (_lines.Length > 0)
        {
            System.IO.File.AppendAllText(_path, _lines.ToString());
        }
    }

    /// <summary>
    /// Done once, on the first write rather than at startup.
    /// </summary>
    private void TrimOnce()
    {
        if (!_isTrimDue)
        {
            return;
        }

        // The flag is cleared before the file is read, so a trim that throws is not tried again on
        // every pass.
        _isTrimDue = false;

        var info = new System.IO.FileInfo(_path);
        if (!info.Exists || info.Length <= TrimAboveBytes)
        {
            return;
        }

        // Rewrite from the start of the line after the cut.
        var whole = System.IO.File.ReadAllBytes(_path);
        // Using the 1,500,000-byte example, cut is 1,500,000 − 204,800 = 1,295,200.
        var cut = whole.Length - KeepBytes;

        // IndexOf returns −1 when no newline follows the cut. lineStart is then 0, and the file is
        // kept from cut itself.
        var lineStart = Array.IndexOf(whole, (byte)'\n', cut) + 1;

        System.IO.File.WriteAllBytes(_path, whole[(lineStart > 0 ? lineStart : cut) ..]);
    }
}
