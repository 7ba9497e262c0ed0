/*
 * Recognizes exception messages that hooks write when patching fails, by their fixed start.
 */
namespace FullQueue.Core;

/// <summary>
/// The start of the message a hook puts in its exception when patching it fails.
/// </summary>
public static class HookFailure
{
    public const string Prefix = "could not hook";

    /// <summary>
    /// Matched ordinally from the start, so a message that only contains the prefix later is not a
    /// failure.
    /// </summary>
    public static bool Is(string message) => message.StartsWith(Prefix, System.StringComparison.Ordinal);
}
