/*
 * Builds the JSON-like text of the order bar. Extend adds one object per slot past the game's five
 * to the game's own array text, and CurrentText writes the current order and its progress as one
 * object with the same fields. Strings go through AppendString, and numbers use the invariant
 * culture so they never get locale separators.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace FullQueue.Core
{
    /// <summary>Builds the order bar's text: the game's five slots plus the orders past them.</summary>
    public static class QueueBar
    {
        public const int GameSlots = 5;
        /// <summary>
        /// True only from six waiting orders on, since the game's five slots already show the first
        /// five.
        /// </summary>
        public static bool HasOrdersPastGameSlots(int waitingOrders) => waitingOrders > GameSlots;

        /// <summary>Extends the game's bar text (format «[entry, entry]») with entries for the
        /// orders past the game's slots. null means the text is not in that form.</summary>
        public static string Extend(string gameText, IReadOnlyList<QueueSlot> pastGameSlots)
        {
            var text = gameText?.Trim();
            // Text that is null, shorter than two chars or not wrapped in brackets gives null; an
            // empty list returns the untrimmed game text.
            if (text is null || text.Length < 2 || text[0] != '[' || text[^1] != ']') return null;
            if (pastGameSlots.Count == 0) return gameText;

            // Copies all but the closing bracket so entries can go before it is put back; the
            // capacity allows about 96 chars per entry.
            var result = new StringBuilder(text, 0, text.Length - 1, text.Length + pastGameSlots.Count * 96);
            // An empty array like «[ ]» takes no comma before its first entry, and every later
            // entry is comma-led, so «[a]» plus two slots gives «[a,{…},{…}]».
            var isEmpty = text[1..^1].Trim().Length == 0;
            foreach (var slot in pastGameSlots)
            {
                if (!isEmpty) result.Append(',');
                AppendEntry(result, slot);
                isEmpty = false;
            }
            return result.Append(']').ToString();
        }

        public static string CurrentText(CurrentOrder current)
        {
            // A missing current order writes the literal null instead of an object.
            if (current is null) return "null";
            var text = new StringBuilder(160)
                .Append("{\"icon\":"); AppendString(text, current.Icon);
            text.Append(",\"name\":"); AppendString(text, current.Name);
            text.Append(",\"showIcon\":").Append(Bool(current.Icon.Length > 0));
            text.Append(",\"isCancellable\":").Append(Bool(current.IsCancellable));
            text.Append(",\"isAiDriven\":").Append(Bool(current.IsAuto));
            text.Append(",\"parentId\":").Append(current.ParentId.ToString(CultureInfo.InvariantCulture));
            var progress = current.Progress ?? OrderProgress.None;
            text.Append(",\"showProgress\":").Append(Bool(progress.Show));
            // Format R writes each float so it reads back as the same value.
            text.Append(",\"progressPercent\":").Append(progress.Percent.ToString("R", CultureInfo.InvariantCulture));
            text.Append(",\"progressDurationMs\":").Append(progress.DurationMs.ToString("R", CultureInfo.InvariantCulture));
            text.Append(",\"countText\":"); AppendString(text, progress.Count ?? "");
            return text.Append('}').ToString();
        }

        private static void AppendEntry(StringBuilder text, QueueSlot slot)
        {
            var order = slot as QueueSlot.Order;
            var icon = order?.Icon ?? "";
            text.Append("{\"icon\":"); AppendString(text, icon);
            text.Append(",\"name\":"); AppendString(text, order?.Name ?? "");
            text.Append(",\"showIcon\":").Append(Bool(icon.Length > 0));
            // A Blank slot writes empty strings, parent id 0 and isCancellable false; only an
            // Order slot is cancellable.
            text.Append(",\"isCancellable\":").Append(Bool(order is not null));
            text.Append(",\"isAiDriven\":").Append(Bool(order?.IsAuto ?? false));
            text.Append(",\"parentId\":").Append((order?.ParentId ?? 0L).ToString(CultureInfo.InvariantCulture));
            text.Append('}');
        }

        private static string Bool(bool value) => value ? "true" : "false";

        private static void AppendString(StringBuilder text, string value)
        {
            text.Append('"');
            foreach (var ch in value)
            {
                switch (ch)
                {
                    case '"': text.Append("\\\""); break;
                    case '\\': text.Append("\\\\"); break;
                    case '\n': text.Append("\\n"); break;
                    case '\r': text.Append("\\r"); break;
                    case '\t': text.Append("\\t"); break;
                    default:
                        if (ch < ' ') text.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        else text.Append(ch);
                        break;
                }
            }
            text.Append('"');
        }
    }
}
