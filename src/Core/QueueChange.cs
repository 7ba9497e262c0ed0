/*
 * The outcome of the queuing rule. Only OpenQueue switches the character to queuing; the others
 * are only logged.
 */
namespace FullQueue.Core
{
    public enum QueueChange
    {
        // The game's own rules were not changed for this situation.
        LeftToGame,
        // The settings switch this situation off.
        SwitchedOff,
        // The character already queues orders here.
        AlreadyQueuing,
        // New orders join the queue from now on.
        OpenQueue,
    }
}
