/*
 * The mod's script in the game's web UI. It marks itself in window.__slfullqueue, which the mod's
 * probe reads, and when it is sent again to the same page it adds nothing. window.__slfqPre(queue,
 * current) draws the countdown's queue bar in the bottom left corner: the current order in a big box
 * with its progress, then one slot per waiting order; a null queue removes the bar. A click on a
 * cancellable entry posts its parent id to the game. Past five slots, the countdown bar and the
 * game's own queue bar keep the width of five and scroll with the mouse wheel.
 */
(function () {
    'use strict';

    // The game's queue bar in its HUD page. Its markup is not in this repository, so this is the one
    // place that names it.
    const GAME_BAR = '.action-queue';
    const SLOTS_SHOWN = 5;
    const SLOT_PX = 56;
    const CANCEL_PREFIX = 'slmod|fullqueue|cancel|';

    // A page that has the script already keeps its bar and listeners.
    if (window.__slfullqueue) return;
    window.__slfullqueue = true;

    const style = document.createElement('style');
    style.textContent =
        '#slfq-bar{position:fixed;left:12px;bottom:12px;z-index:9999;display:flex;align-items:flex-end;gap:6px;' +
        'font:12px sans-serif;color:#fff}' +
        '#slfq-bar .slfq-big{width:96px;padding:6px;background:rgba(0,0,0,.75);border-radius:6px}' +
        '#slfq-bar .slfq-row{display:flex;overflow:hidden}' +
        '#slfq-bar .slfq-slot{flex:0 0 ' + SLOT_PX + 'px;box-sizing:border-box;padding:4px;background:rgba(0,0,0,.6);' +
        'border-radius:4px;overflow:hidden;white-space:nowrap;text-overflow:ellipsis}' +
        '#slfq-bar img{display:block;width:32px;height:32px;margin:auto}' +
        '#slfq-bar .slfq-big img{width:56px;height:56px}' +
        '#slfq-bar [data-slfq-cancel]{cursor:pointer}' +
        '#slfq-bar .slfq-ai{color:#8cf;margin-right:2px}' +
        '#slfq-bar .slfq-track{height:4px;margin-top:4px;background:#333}' +
        '#slfq-bar .slfq-fill{height:100%;background:#fc3}' +
        '@keyframes slfq-empty{to{width:0}}';
    document.head.appendChild(style);

    /** A new element of the class, added to the parent when there is one. */
    function add(tag, className, parent) {
        const element = document.createElement(tag);
        element.className = className;
        if (parent) parent.appendChild(element);
        return element;
    }

    /** The icon, the AI mark and the name of an entry; the mark goes first, so a long name that is cut
     * off in a slot does not hide it. A click cancels the entry when it may. */
    function entryBox(entry, className) {
        const box = add('div', className);
        if (entry.showIcon) add('img', 'slfq-icon', box).src = entry.icon;
        if (entry.isAiDriven) add('span', 'slfq-ai', box).textContent = '\u2699';
        add('span', 'slfq-name', box).textContent = entry.name;
        if (entry.isCancellable && entry.parentId > 0) box.dataset.slfqCancel = String(entry.parentId);
        return box;
    }

    /** The big box's bar shows the share still to do, and empties over the time left. */
    function progress(current, box) {
        if (current.showProgress) {
            const fill = add('div', 'slfq-fill', add('div', 'slfq-track', box));
            fill.style.width = Math.max(0, Math.min(1, current.progressPercent)) * 100 + '%';
            if (current.progressDurationMs > 0) {
                fill.style.animation = 'slfq-empty ' + current.progressDurationMs + 'ms linear forwards';
            }
        }
        if (current.countText) add('div', 'slfq-count', box).textContent = current.countText;
    }

    window.__slfqPre = function (queue, current) {
        let bar = document.getElementById('slfq-bar');
        if (!queue) {
            if (bar) bar.remove();
            return;
        }
        if (!bar) {
            bar = add('div', '', document.body);
            bar.id = 'slfq-bar';
        }
        bar.textContent = '';
        if (current) progress(current, bar.appendChild(entryBox(current, 'slfq-big')));
        const row = add('div', 'slfq-row', bar);
        queue.forEach(entry => row.appendChild(entryBox(entry, 'slfq-slot')));
        row.style.maxWidth = queue.length > SLOTS_SHOWN ? SLOTS_SHOWN * SLOT_PX + 'px' : '';
        bar.style.display = current || queue.length ? '' : 'none';
    };

    /** The game's bar keeps the width its first five entries take, and stops wrapping; its entries keep
     * their own size, since flex items would shrink to fit in that width instead of scrolling. */
    function fitGameBars() {
        document.querySelectorAll(GAME_BAR).forEach(bar => {
            const entries = bar.children;
            // Clearing the max width clamps the scroll to 0; keep where the wheel left it.
            const scrolled = bar.scrollLeft;
            bar.style.maxWidth = '';
            if (entries.length <= SLOTS_SHOWN) return;
            bar.style.flexWrap = 'nowrap';
            bar.style.whiteSpace = 'nowrap';
            bar.style.overflowX = 'hidden';
            for (const entry of entries) entry.style.flexShrink = '0';
            const width = entries[SLOTS_SHOWN].offsetLeft - entries[0].offsetLeft;
            if (width > 0) bar.style.maxWidth = width + 'px';
            bar.scrollLeft = scrolled;
        });
    }

    document.addEventListener('click', event => {
        const box = event.target.closest && event.target.closest('#slfq-bar [data-slfq-cancel]');
        if (box && window.vuplex) window.vuplex.postMessage(CANCEL_PREFIX + box.dataset.slfqCancel);
    });

    document.addEventListener('wheel', event => {
        const row = event.target.closest && event.target.closest('#slfq-bar .slfq-row,' + GAME_BAR);
        if (!row || row.children.length <= SLOTS_SHOWN) return;
        row.scrollLeft += event.deltaY || event.deltaX;
        event.preventDefault();
    }, { passive: false });

    // The game draws its bar anew as orders come and go.
    new MutationObserver(fitGameBars).observe(document.documentElement, { childList: true, subtree: true });
    fitGameBars();
})();
