/*
 * Returns a game singleton only when it has already been created, and null otherwise, so the
 * lookups never create game systems.
 */
using GameCore.HotUpdate;

namespace FullQueue.Adapters;

/// <summary>
/// Reads a game singleton only when it already exists. BaseSingleton&lt;T&gt;.Instance creates
/// the object when asked; reading an existing instance never does.
/// </summary>
internal static class GameSingleton
{
    public static T Existing<T>() where T : BaseSingleton<T>, new()
    {
        return BaseSingleton<T>.IsInstanceCreated ? BaseSingleton<T>.Instance : null;
    }
}
