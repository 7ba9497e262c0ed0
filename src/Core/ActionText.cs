/*
 * ActionTexts keeps the icon and name of each action id, tied to one table: callers pass the
 * current TableKey to Use before reading or keeping texts, and any other key clears everything.
 * BarTextMemo wraps QueueBar.Extend and hands back its last result while the game's text and the
 * slots past it stay equal.
 */
using System;
using System.Collections.Generic;

namespace FullQueue.Core;

/// <summary>
/// A record, so two texts with the same icon and name compare equal.
/// </summary>
public sealed record ActionText(string Icon, string Name);

/// <summary>
/// Compared over all five fields, so a change to any count, id or the language counts as another
/// table and makes Use clear the texts.
/// </summary>
public readonly record struct TableKey(
    long Actions,
    int ActionCount,
    long Texts,
    int TextCount,
    int Language);

/// <summary>
/// Remembers the icon and name of each action, per game table.
/// </summary>
public sealed class ActionTexts
{
    private readonly Dictionary<int, ActionText> _byAction = new();
    /// <summary>
    /// Null until the first Use, so the first call always clears and returns true.
    /// </summary>
    private TableKey? _key;

    /// <summary>
    /// Makes the remembered texts those of this table.
    /// Returns true when they belonged to another table and have been cleared.
    /// </summary>
    public bool Use(TableKey key)
    {
        if (_key == key)
        {
            // The same table, so every remembered text in it is still right.
            return false;
        }

        // Cleared before the new key is stored, so no text from the old table stays under the new
        // key.
        _byAction.Clear();
        _key = key;
        return true;
    }

    /// <summary>
    /// The remembered text of an action, if it has been seen since the table was opened.
    /// </summary>
    public bool TryGet(int actionId, out ActionText text) =>
        _byAction.TryGetValue(actionId, out text!);

    /// <summary>
    /// Remembers the text of an action.
    /// </summary>
    public void Keep(int actionId, ActionText text) => _byAction[actionId] = text;
}

/// <summary>
/// Gives back the same bar text while the queue holds the same orders.
/// </summary>
public sealed class BarTextMemo
{
    /// <summary>
    /// A null last text means no call has been made yet, so the first call always builds the text.
    /// </summary>
    private string? _lastGameText;
    private string? _lastText;
    private readonly List<QueueSlot> _lastSlots = new();

    public string Extend(string gameText, IReadOnlyList<QueueSlot> pastGameSlots)
    {
        // The text is made again only when the game's text or the slots past it
        // have changed since the last call.
        if (
            _lastText is not null
            && string.Equals(gameText, _lastGameText, StringComparison.Ordinal)
            && IsSameAsLast(pastGameSlots)
        )
        {
            return _lastText;
        }

        string text = QueueBar.Extend(gameText, pastGameSlots);
        _lastGameText = gameText;
        _lastText = text;
        // The slots are copied into a list of its own, so later changes to the caller's list do
        // not change what the next call compares against.
        _lastSlots.Clear();
        for (int index = 0; index < pastGameSlots.Count; index++)
        {
            _lastSlots.Add(pastGameSlots[index]);
        }
        return text;
    }

    private bool IsSameAsLast(IReadOnlyList<QueueSlot> slots)
    {
        if (slots.Count != _lastSlots.Count)
        {
            return false;
        }

        for (int index = 0; index < slots.Count; index++)
        {
            // Compared in order with each slot's Equals, so the same slots in another order count
            // as a change.
            if (!slots[index].Equals(_lastSlots[index]))
            {
                return false;
            }
        }
        return true;
    }
}
