/*
 * Turns an order's state into the bar's progress value: a placed/total count when a store count
 * with a positive total exists, else a timed share for long orders that belong to the action, else
 * None. Share clamps every fill into 0..1, so NaN or out-of-range input never leaves that range.
 */
using System.Globalization;

namespace FullQueue.Core
{
    /// <summary>How far along the current order is, as the bar shows it (pure value):
    /// either a count «6/14» or a share that empties as the order nears its end.</summary>
    public readonly record struct OrderProgress(
        bool Show,
        /// <summary>How much still has to be done: 1 is not started, 0 is done.</summary>
        float Percent,
        float DurationMs,
        string Count)
    {
        public static readonly OrderProgress None = new(false, 0f, 0f, "");

        /// <summary>Orders lasting longer than this get a timed bar.</summary>
        public const float ShortestTimed = 100f;

        public static OrderProgress Of(StoreCount? count, float during, bool isActionOfOrder,
            float left, float durationSeconds)
        {
            if (count is StoreCount c && c.Total > 0)
            {
                var fill = Share((float)c.Placed / c.Total);
                var label = c.Placed.ToString(CultureInfo.InvariantCulture) + "/"
                    + c.Total.ToString(CultureInfo.InvariantCulture);
                // Percent holds what is left, so 6 of 14 placed gives a fill of about 0.43, a
                // Percent of about 0.57 and the label «6/14».
                return new OrderProgress(true, 1f - fill, 0f, label);
            }
            if (during > ShortestTimed && isActionOfOrder)
            {
                var fill = Share(left);
                // A non-finite or non-positive duration counts as 0, so DurationMs is then 0; with
                // left 0.5 and 8 seconds it is 4000.
                var duration = float.IsFinite(durationSeconds) && durationSeconds > 0f ? durationSeconds : 0f;
                var durationMs = fill * duration * 1000f;
                return new OrderProgress(true, fill, float.IsFinite(durationMs) ? durationMs : 0f, "");
            }
            return None;
        }

        private static float Share(float value)
        {
            if (float.IsNaN(value)) return 0f;
            if (value < 0f) return 0f;
            return value > 1f ? 1f : value;
        }
    }
}
