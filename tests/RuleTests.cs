/*
 * Tests of the rules the jobs rest on, one path each: where orders queue, the bar's text, an order's
 * progress, the page's cancel message, when the countdown queue counts as changed, when the page
 * script is probed or sent, store counts, the kept texts and the mod log's trim and stamp.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx.Logging;
using FullQueue.Adapters;
using FullQueue.Core;
using Xunit;

namespace FullQueue.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// Row 1 shows expeditions follow only their own setting. Row 2 shows the expedition setting
    /// switches them off. Row 3 shows a prologue that is already queuing is reported as such. Row 4
    /// shows home is left to the game even with both settings on.
    /// </summary>
    [Theory]
    [InlineData(false, true, Place.Expedition, false, QueueChange.OpenQueue)]
    [InlineData(true, false, Place.Expedition, false, QueueChange.SwitchedOff)]
    [InlineData(true, true, Place.Prologue, true, QueueChange.AlreadyQueuing)]
    [InlineData(true, true, Place.Home, false, QueueChange.LeftToGame)]
    public void QueueRuleReadsTheSettingOfEachPlace(bool inPrologue, bool onExpeditions, Place place, bool isQueuing, QueueChange change)
    {
        Assert.Equal(change, QueueRule.Decide(new QueueSettings(inPrologue, onExpeditions), place, isQueuing));
    }

    [Fact]
    public void PlacesCannotTellAMissingWorldMode()
    {
        // A null world mode is Unknown whatever the second argument is.
        Assert.Equal(Place.Unknown, Places.Classify(null, true));
    }

    [Fact]
    public void QueueBarExtendsOnlyAListAndLeavesItWhenNothingIsPast()
    {
        QueueSlot[] slot = { new QueueSlot.Order("i", "n", false, 2) };
        // The outer spaces are trimmed, the text up to "]" is kept, and no comma is written
        // because the list was empty.
        Assert.Equal("[ {\"icon\":\"i\",\"name\":\"n\",\"showIcon\":true,\"isCancellable\":true,\"isAiDriven\":false,\"parentId\":2}]",
            QueueBar.Extend(" [ ] ", slot));
        // With no slots the text comes back unchanged, spaces included.
        Assert.Equal(" [1] ", QueueBar.Extend(" [1] ", new QueueSlot[0]));
        // Text that is not a whole list gives null.
        Assert.Null(QueueBar.Extend("[", slot));
        Assert.Equal("null", QueueBar.CurrentText(null));
    }

    [Fact]
    public void QueueBarEscapesTextsAndWritesInvariantNumbers()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        // German culture writes decimal commas; the expected "0.25" and "1500.5" prove invariant
        // numbers are used.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            string text = QueueBar.CurrentText(new CurrentOrder("", "a\"b\\c\n\t\u0001", false, true, 12345,
                new OrderProgress(true, 0.25f, 1500.5f, "1/2")));
            Assert.Equal("{\"icon\":\"\",\"name\":\"a\\\"b\\\\c\\n\\t\\u0001\",\"showIcon\":false,\"isCancellable\":false,"
                + "\"isAiDriven\":true,\"parentId\":12345,\"showProgress\":true,\"progressPercent\":0.25,"
                + "\"progressDurationMs\":1500.5,\"countText\":\"1/2\"}", text);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// Rows traced. Row 1: a store count wins, and 1 − 20/14 is below zero so percent clamps to 0.
    /// Row 2: a 0/0 count gives no text, so time is used: 0.5 × 8 s × 1000 = 4000 ms. Row 3: 1.5
    /// clamps to 1, giving 8000 ms. Row 4: NaN gives 0. Row 5: infinite seconds give 0 ms. Row 6:
    /// 100 is not enough where 120 shows. Row 7: not the order's action shows nothing.
    /// </summary>
    [Theory]
    [InlineData(20, 14, 0f, false, 1f, 0f, true, 0f, 0f, "20/14")]
    [InlineData(0, 0, 120f, true, 0.5f, 8f, true, 0.5f, 4000f, "")]
    [InlineData(-1, 0, 120f, true, 1.5f, 8f, true, 1f, 8000f, "")]
    [InlineData(-1, 0, 120f, true, float.NaN, 8f, true, 0f, 0f, "")]
    [InlineData(-1, 0, 120f, true, 0.5f, float.PositiveInfinity, true, 0.5f, 0f, "")]
    [InlineData(-1, 0, 100f, true, 0.5f, 8f, false, 0f, 0f, "")]
    [InlineData(-1, 0, 120f, false, 0.5f, 8f, false, 0f, 0f, "")]
    public void OrderProgressCountsTimesAndClamps(int placed, int total, float during, bool isActionOfOrder, float left,
        float seconds, bool show, float percent, float durationMs, string count)
    {
        // A negative placed count stands for no store count at all.
        StoreCount? store = placed < 0 ? null : new StoreCount(placed, total);
        Assert.Equal(new OrderProgress(show, percent, durationMs, count), OrderProgress.Of(store, during, isActionOfOrder, left, seconds));
    }

    [Fact]
    public void CountdownPageReadsOnlyItsOwnCancel()
    {
        // The prefix match is case-sensitive. A failed read, including null, leaves parentId 0.
        Assert.False(CountdownPage.TryReadCancel("SLMOD|FULLQUEUE|CANCEL|42", out long parentId));
        Assert.False(CountdownPage.TryReadCancel(null, out parentId));
        Assert.Equal(0, parentId);
    }

    [Fact]
    public void CountdownQueueReportsEachStampOnceUntilForgotten()
    {
        CountdownQueue queue = new CountdownQueue();
        // A new queue treats even the default stamp as a change once. Forget drops the remembered
        // stamp, so an equal stamp counts again.
        Assert.True(queue.HasMoved(default));
        Assert.False(queue.HasMoved(default));
        Assert.True(queue.HasMoved(new QueueStamp(0, 0, 0, 0, Counts: 1)));
        queue.Forget();
        Assert.True(queue.HasMoved(new QueueStamp(0, 0, 0, 0, Counts: 1)));
    }

    [Fact]
    public void CountdownQueueComparesTheListsInOrderAndTheCurrentOrder()
    {
        CountdownQueue queue = new CountdownQueue();
        long[] parents = { 1, 2 };
        int[] sources = { 0, 1 };
        Assert.True(queue.Take(new[] { 3, 5 }, parents, sources));
        Assert.False(queue.Take(new[] { 3, 5 }, parents, sources));
        // The ids are compared in order, so the same ids swapped count as a change.
        Assert.True(queue.Take(new[] { 5, 3 }, parents, sources));
        // Adding a current order counts as a change; the same one again does not.
        Assert.True(queue.Take(new[] { 5, 3 }, parents, sources, new CurrentOrder("i", "n", true, false, 1)));
        Assert.False(queue.Take(new[] { 5, 3 }, parents, sources, new CurrentOrder("i", "n", true, false, 1)));
    }

    [Fact]
    public void ScriptKeeperProbesAndInstallsAfterThreeSilentChecks()
    {
        ScriptKeeper keeper = new ScriptKeeper(0);
        // A keeper started at 0 waits until 700 ms before its first probe.
        Assert.Equal(ScriptStep.Wait, keeper.Tick(699));
        Assert.Equal(ScriptStep.Probe, keeper.Tick(700));
        keeper.ProbeSent();
        // The answer "slfq:on" means the script is present, so the next check waits until 2700.
        keeper.TakeReply("slfq:on");
        Assert.Equal(ScriptStep.Wait, keeper.Tick(2699));
        // Each probe is sent and none is answered, so every CheckMs step from 2700 up to 8700
        // probes again. The tick at 8700 installs.
        for (long now = 2700; now < 8700; now += ScriptKeeper.CheckMs)
        {
            Assert.Equal(ScriptStep.Probe, keeper.Tick(now));
            keeper.ProbeSent();
        }
        Assert.Equal(ScriptStep.Install, keeper.Tick(8700));
    }

    [Fact]
    public void ScriptKeeperCountsNoSilenceForAProbeNotSent()
    {
        ScriptKeeper keeper = new ScriptKeeper(0);
        // Without ProbeSent no check counts as silent, so the keeper keeps probing and never
        // installs.
        for (long now = 700; now < 10000; now += ScriptKeeper.CheckMs)
            Assert.Equal(ScriptStep.Probe, keeper.Tick(now));
    }

    [Fact]
    public void StoreCountsMoveTheVersionOnlyOnARealChange()
    {
        StoreCounts counts = new StoreCounts();
        counts.Set(1, 0, 0);
        counts.Clear();
        // Setting a 0/0 count on an empty store and clearing it changes nothing, so Version stays
        // 0.
        Assert.Equal(0, counts.Version);
        counts.Set(1, 2, 3);
        counts.Set(1, 2, 3);
        // The same count set twice moves Version once.
        Assert.Equal(1, counts.Version);
        // A total of 0 removes the count, and that removal moves Version.
        counts.Set(1, 2, 0);
        Assert.Null(counts.Of(1));
        Assert.Equal(2, counts.Version);
    }

    [Fact]
    public void ActionTextsAreKeptPerTable()
    {
        ActionTexts texts = new ActionTexts();
        // The first key, or any key that differs, returns true and drops the texts kept so far.
        // The same key returns false and keeps them. A key that differs only in its last field
        // counts as new.
        Assert.True(texts.Use(new TableKey(1, 1, 2, 2, 0)));
        texts.Keep(4, new ActionText("i", "n"));
        Assert.False(texts.Use(new TableKey(1, 1, 2, 2, 0)));
        Assert.True(texts.TryGet(4, out _));
        Assert.True(texts.Use(new TableKey(1, 1, 2, 2, 1)));
        Assert.False(texts.TryGet(4, out _));
    }

    [Fact]
    public void BarTextMemoBuildsAgainOnlyWhenTheTextOrASlotChanged()
    {
        BarTextMemo memo = new BarTextMemo();
        string first = memo.Extend("[1]", new QueueSlot[] { new QueueSlot.Blank() });
        // The same text with equal slots returns the same string instance.
        Assert.Same(first, memo.Extend("[1]", new QueueSlot[] { new QueueSlot.Blank() }));
        Assert.NotEqual(first, memo.Extend("[1]", new QueueSlot[] { new QueueSlot.Order("", "", false, 0) }));
        // A changed text rebuilds with the stored slot.
        Assert.Equal("[2,{\"icon\":\"\",\"name\":\"\",\"showIcon\":false,\"isCancellable\":true,\"isAiDriven\":false,\"parentId\":0}]",
            memo.Extend("[2]", new QueueSlot[] { new QueueSlot.Order("", "", false, 0) }));
    }

    [Fact]
    public void FullQueueLogKeepsAFileUpToOneMibAndCutsOneWithoutLinesAtTheCut()
    {
        // A random folder name keeps runs apart.
        string folder = Path.Combine(Path.GetTempPath(), "full-queue-tests", Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        string small = Path.Combine(folder, "small.log"), big = Path.Combine(folder, "big.log");
        // The small file is exactly 1 MiB; the big one is 1,500,000 bytes, which is over 1 MiB.
        File.WriteAllText(small, new string('s', 1024 * 1024));
        File.WriteAllText(big, new string('b', 1500 * 1000));
        // The stamp's year stays the common one where the player's calendar counts another.
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("th-TH");
        try
        {
            new FullQueueLog(new ManualLogSource("tests"), small).WriteFileOnly("last");
            new FullQueueLog(new ManualLogSource("tests"), big).WriteFileOnly("last");
            // The line is not assumed to be on disk when WriteFileOnly returns, so the test polls
            // for up to 200 × 25 ms = 5 s.
            for (int tries = 0; tries < 200 && !(File.ReadAllText(small).EndsWith("last\n") && File.ReadAllText(big).EndsWith("last\n")); tries++)
                Thread.Sleep(25);
        }
        finally
        {
            // Null returns new threads to the system culture.
            CultureInfo.DefaultThreadCurrentCulture = null;
        }
        // The small file is kept whole. The big one is cut to its last 200 KiB, which has no line
        // break to move the cut to, and the stamp's year follows.
        Assert.StartsWith(new string('s', 1024 * 1024) + "20", File.ReadAllText(small));
        Assert.StartsWith(new string('b', 200 * 1024) + "20", File.ReadAllText(big));
    }
}
