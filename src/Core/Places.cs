/*
 * Maps the world mode to a place: Normal mode counts as the prologue before the disaster and as home
 * after it, and a null or any other mode is Unknown.
 */
namespace FullQueue.Core
{
    /// <summary>Tells the place from the world mode and whether the disaster is still ahead.</summary>
    public static class Places
    {
        public static Place Classify(WorldMode? mode, bool isBeforeDisaster) => mode switch
        {
            WorldMode.Expedition => Place.Expedition,
            WorldMode.Tutorial => Place.Tutorial,
            WorldMode.Normal => isBeforeDisaster ? Place.Prologue : Place.Home,
            _ => Place.Unknown,
        };
    }
}
