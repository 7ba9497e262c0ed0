/*
 * Pairs a placed count with a total, compared by both fields.
 */
namespace FullQueue.Core;

public readonly record struct StoreCount(
    int Placed,
    int Total);
