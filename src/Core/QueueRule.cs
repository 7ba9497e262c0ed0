/*
 * Yields LeftToGame outside the prologue and expeditions, SwitchedOff when the setting for that
 * place is off, and otherwise AlreadyQueuing or OpenQueue by the current state.
 */
namespace FullQueue.Core
{
    /// <summary>Decides whether the queue opens: only in the prologue and on expeditions,
    /// and only when the settings want it there.</summary>
    public static class QueueRule
    {
        public static QueueChange Decide(QueueSettings settings, Place place, bool isAlreadyQueuing)
        {
            if (place is not (Place.Prologue or Place.Expedition)) return QueueChange.LeftToGame;
            if (!IsWanted(settings, place)) return QueueChange.SwitchedOff;
            return isAlreadyQueuing ? QueueChange.AlreadyQueuing : QueueChange.OpenQueue;
        }

        /// <summary>
        /// Only the prologue and expeditions reach this point, so any place other than the prologue
        /// reads the expedition setting.
        /// </summary>
        private static bool IsWanted(QueueSettings settings, Place place) =>
            place switch
            {
                Place.Prologue => settings.InPrologue,
                _ => settings.OnExpeditions,
            };
    }
}
