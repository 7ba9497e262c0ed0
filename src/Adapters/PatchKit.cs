/*
 * Applies Harmony postfixes by exact parameter types and logs each result. Failures are caught and
 * reported with what the player loses, never thrown. Fail holds the step texts already reported,
 * so each failing step is logged at most once per run. Log is a no-op until the mod assigns its
 * writer.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace FullQueue.Adapters;

/// <summary>
/// How patches are logged and what happens when one fails.
/// </summary>
internal static class PatchKit
{
    /// <summary>
    /// Holds every step text already reported. It only grows.
    /// </summary>
    private static readonly HashSet<string> ReportedFailures = new();

    /// <summary>
    /// Messages logged before a writer is assigned are dropped.
    /// </summary>
    public static Action<string> Log { get; set; } = _ => { };

    /// <summary>
    /// Applies a postfix to the method with the given parameter types, since the
    /// parameter list decides overloads and the names change between game versions. False
    /// logs the failed patch with its consequence: a method missing in another game
    /// version must never break the game.
    /// </summary>
    public static bool Patch(Harmony harmony, Type hooks, Type type, string method, Type[] parameters, string postfix, string done, string consequence)
    {
        try
        {
            // Any exception from the lookup or the patching is caught below, and the call returns
            // false.
            harmony.Patch(
                AccessTools.Method(type, method, parameters),
                postfix: new HarmonyMethod(hooks, postfix));
            Log(done);
            return true;
        }
        catch (Exception ex)
        {
            Log($"could not hook {type.Name}.{method}, {consequence}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// A failure that repeats every frame is logged once, keyed by the step that failed.
    /// </summary>
    public static void Fail(string doing, Exception ex)
    {
        // Add returns false for a step already reported, so its later failures are not logged.
        if (ReportedFailures.Add(doing))
        {
            Log($"failed {doing} (reported once): {ex}");
        }
    }
}
