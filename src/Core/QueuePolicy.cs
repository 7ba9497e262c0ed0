/*
 * Place is where the character stands for the queuing rule. WorldMode mirrors the game's own mode
 * as read from the battle world.
 */
namespace FullQueue.Core
{
    // Where a person is, as far as queuing is concerned.
    public enum Place
    {
        Home,
        // The countdown before the disaster; orders there affect it.
        Prologue,
        // On an expedition.
        Expedition,
        Tutorial,
        Unknown,
    }

    // Where the game stands, as the game's mode counts it.
    public enum WorldMode
    {
        Normal,
        Tutorial,
        Expedition,
    }
}
