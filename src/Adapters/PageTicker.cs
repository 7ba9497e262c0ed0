/*
 * On every Unity frame, drains the page's cancel clicks into the game, then lets the page keeper
 * check its script. A failure is logged once and does not stop later frames.
 */
using System;
using FullQueue.Core;
using UnityEngine;

namespace FullQueue.Adapters;

/// <summary>
/// Every frame, hands the page's cancel clicks to the game and keeps the mod's script in
/// the game's web page.
/// </summary>
public sealed class PageTicker : MonoBehaviour
{
    /// <summary>The page keeper, null while there is none.</summary>
    internal static WebPage Page;

    public PageTicker(IntPtr pointer) : base(pointer) { }

    private void Update()
    {
        try
        {
            CountdownBar.CancelClicked();

            // Environment.TickCount64 counts milliseconds. The keeper is skipped while Page is
            // null.
            Page?.KeepInstalled(Environment.TickCount64);
        }
        catch (Exception ex)
        {
            // This message is the Fail key, so an error that repeats every frame is logged only
            // once.
            PatchKit.Fail("keeping the page script in the web UI, the queue bar shows the first five orders", ex);
        }
    }
}
