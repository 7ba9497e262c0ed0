/*
 * The private constructor lets only the nested Order and Blank records derive, so every slot is
 * one of these two.
 */
namespace FullQueue.Core
{
    /// <summary>A slot shown in the order bar: an order entry or an empty one.</summary>
    public abstract record QueueSlot
    {
        private QueueSlot() { }

        /// <param name="ParentId">The top-most order behind the entry.</param>
        public sealed record Order(string Icon, string Name, bool IsAuto, long ParentId) : QueueSlot;
        public sealed record Blank : QueueSlot;
    }
}
