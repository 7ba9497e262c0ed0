/*
 * Builds the script call that hands the countdown page its queue and reads the cancel messages its
 * buttons send back. The call is guarded by the page function's presence, so it does nothing on a
 * page that lacks it.
 */
using System.Globalization;

namespace FullQueue.Core;

/// <summary>
/// The script calls and messages of the countdown queue page.
/// </summary>
public static class CountdownPage
{
    /// <summary>
    /// The call that hands the page the queue and the current order.
    /// </summary>
    public static string ShowCall(string queueText, string currentText = NoQueue) =>
        "window.__slfqPre&&window.__slfqPre(" + queueText + "," + currentText + ")";

    /// <summary>
    /// The start of the message a cancel button sends, followed by the order's parent id.
    /// </summary>
    public const string CancelPrefix = "slmod|fullqueue|cancel|";

    /// <summary>The empty queue.</summary>
    public const string EmptyQueue = "[]";

    /// <summary>
    /// The default current text, so ShowCall with one argument passes null to the page.
    /// </summary>
    public const string NoQueue = "null";

    /// <summary>
    /// A null message is not ours; the prefix is matched ordinally, so case must match exactly.
    /// </summary>
    public static bool IsOurs(string message) =>
        message != null && message.StartsWith(CancelPrefix, System.StringComparison.Ordinal);

    /// <summary>
    /// The order's parent id when the message is one of our cancel buttons,
    /// read culture-neutral and only when it is above 0.
    /// </summary>
    public static bool TryReadCancel(string message, out long parentId)
    {
        // Set first because a message that is not ours skips the parse, and the out value must
        // still be 0.
        parentId = 0;
        // NumberStyles.None takes digits only: "…cancel|42" gives 42 and true, while "…cancel|0",
        // "…cancel|-5" and "…cancel| 42" give false.
        return IsOurs(message)
            && long.TryParse(
                message[CancelPrefix.Length..],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out parentId
            )
            && parentId > 0;
    }
}
