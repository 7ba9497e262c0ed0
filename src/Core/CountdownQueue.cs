/*
 * QueueStamp is a cheap value snapshot of the queue, and CountdownQueue reports when a new stamp
 * or a new set of order lists differs from the one it saw last. Each check stores what it was
 * given, so one change is reported once; Forget makes both checks report again on their next call.
 */
using System;
using System.Collections.Generic;

namespace FullQueue.Core;

/// <summary>
/// What the queue looks like at one moment.
///
/// Compared on each check, so it must be cheap to make and to compare.
/// </summary>
public readonly record struct QueueStamp(
    long List,
    int Version,
    int Size,
    long Current,
    long Action = 0,
    long Task = 0,
    int Counts = 0);

/// <summary>
/// Remembers the queued orders and the queue stamp last seen, so that
/// a change is reported once.
/// </summary>
public sealed class CountdownQueue
{
    /// <summary>
    /// Copies of the lists passed to the last Take, compared field by field on the next one.
    /// </summary>
    private readonly List<int> _actionIds = new();
    private readonly List<long> _parentIds = new();
    private readonly List<int> _sources = new();
    private CurrentOrder? _current;
    /// <summary>
    /// False at start and after Forget, so the next Take reports a change whatever it is given.
    /// </summary>
    private bool _isKnown;
    private QueueStamp _stamp;
    /// <summary>
    /// Needed because an unset stamp is all zeros: without it, a first stamp that is also all zeros
    /// would count as unchanged.
    /// </summary>
    private bool _hasStamp;

    /// <summary>
    /// Whether the queue has moved since the last check.
    /// </summary>
    public bool HasMoved(QueueStamp stamp)
    {
        if (_hasStamp && _stamp == stamp)
        {
            // Unchanged, and writing the same value again changes nothing.
            return false;
        }

        _stamp = stamp;
        _hasStamp = true;
        return true;
    }

    /// <summary>
    /// Remembers the orders, and reports when they differ from the ones taken last.
    ///
    /// The <paramref name="current"/> order is compared too, so a change in it
    /// alone is reported as well.
    /// </summary>
    public bool Take(
        IReadOnlyList<int> actionIds,
        IReadOnlyList<long> parentIds,
        IReadOnlyList<int> sources,
        CurrentOrder? current = null)
    {
        // Example: taking [3, 5] and then [3, 5] with the same current order returns true, then
        // false; taking [5, 3] next returns true, since order matters.
        if (
            _isKnown
            && _current == current
            && Same(_actionIds, actionIds)
            && Same(_parentIds, parentIds)
            && Same(_sources, sources)
        )
        {
            return false;
        }

        // All four values are overwritten together, so the next comparison is always against one
        // whole earlier call.
        _current = current;
        Copy(actionIds, _actionIds);
        Copy(parentIds, _parentIds);
        Copy(sources, _sources);
        _isKnown = true;
        return true;
    }

    /// <summary>
    /// Makes the next <see cref="Take"/> and <see cref="HasMoved"/> report a change.
    /// </summary>
    public void Forget()
    {
        // The kept lists and stamp are not cleared; the next Take or HasMoved overwrites them.
        _isKnown = false;
        _hasStamp = false;
    }

    /// <summary>
    /// Both lists hold the same ids in the same places.
    /// </summary>
    private static bool Same<T>(List<T> kept, IReadOnlyList<T> now)
    {
        // Different lengths differ at once, so the loop never reads past either list.
        if (kept.Count != now.Count)
        {
            return false;
        }

        EqualityComparer<T> comparer = EqualityComparer<T>.Default;
        for (int index = 0; index < kept.Count; index++)
        {
            if (!comparer.Equals(kept[index], now[index]))
            {
                return false;
            }
        }
        return true;
    }

    private static void Copy<T>(IReadOnlyList<T> from, List<T> to)
    {
        to.Clear();
        for (int index = 0; index < from.Count; index++)
        {
            to.Add(from[index]);
        }
    }
}
