namespace FullQueue.Core
{
    /// <param name="OnExpeditions">Queuing on expeditions.</param>
    public sealed record QueueSettings(bool InPrologue, bool OnExpeditions);
}
