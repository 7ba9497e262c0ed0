namespace FullQueue.Core
{
    /// <param name="IsAuto">The current entry was set by the colony AI.</param>
    public sealed record CurrentOrder(string Icon, string Name, bool IsCancellable, bool IsAuto, long ParentId,
        OrderProgress? Progress = null);
}
