/*
 * Tests of page.js, the mod's script in the game's web UI: it is run in a jsdom page, as the web
 * view runs it, with the calls that CountdownPage.ShowCall builds and a stand-in for the web view's
 * page-to-game channel.
 */
const { test } = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const { JSDOM } = require('jsdom');

const script = fs.readFileSync(path.join(__dirname, '..', 'src', 'page.js'), 'utf8');

/** A page with the script installed; posted holds what it sent to the game. */
function page() {
    const dom = new JSDOM('<!doctype html><body></body>', { runScripts: 'outside-only' });
    const posted = [];
    dom.window.vuplex = { postMessage: message => posted.push(message) };
    dom.window.eval(script);
    return { window: dom.window, document: dom.window.document, posted };
}

function entry(parentId, changes) {
    return { icon: 'icons/' + parentId + '.png', name: 'Order ' + parentId, showIcon: true, isCancellable: true,
        isAiDriven: false, parentId, ...changes };
}

function wheel(window, target) {
    const event = new window.WheelEvent('wheel', { deltaY: 40, bubbles: true, cancelable: true });
    target.dispatchEvent(event);
    return event.defaultPrevented;
}

test('answers the probe, and sent again keeps one bar and one set of listeners', () => {
    const { window, document, posted } = page();
    assert.strictEqual(window.eval("window.__slfullqueue?'slfq:on':'slfq:off'"), 'slfq:on');
    window.__slfqPre([entry(4)], null);
    window.eval(script + '\n;window.__slfqPre&&window.__slfqPre([' + JSON.stringify(entry(4)) + '],null)');
    assert.strictEqual(document.querySelectorAll('#slfq-bar').length, 1);
    document.querySelector('.slfq-slot').click();
    assert.deepStrictEqual(posted, ['slmod|fullqueue|cancel|4']);
});

test('shows the current order with its progress, then each waiting order; null removes the bar', () => {
    const { window, document } = page();
    window.__slfqPre([entry(5, { isAiDriven: true }), entry(6, { showIcon: false })], { ...entry(4),
        showProgress: true, progressPercent: 0.25, progressDurationMs: 3000, countText: '6/14' });
    const big = document.querySelector('#slfq-bar .slfq-big');
    assert.strictEqual(big.querySelector('.slfq-name').textContent, 'Order 4');
    assert.strictEqual(big.querySelector('img').getAttribute('src'), 'icons/4.png');
    assert.strictEqual(big.querySelector('.slfq-fill').style.width, '25%');
    assert.match(big.querySelector('.slfq-fill').style.animation, /slfq-empty 3000ms linear/);
    assert.strictEqual(big.querySelector('.slfq-count').textContent, '6/14');
    const slots = [...document.querySelectorAll('.slfq-slot')].map(slot =>
        [slot.querySelector('.slfq-name').textContent, !!slot.querySelector('img'), !!slot.querySelector('.slfq-ai')]);
    assert.deepStrictEqual(slots, [['Order 5', true, true], ['Order 6', false, false]]);
    // The mark comes before the name, so a name cut off in its slot does not hide it.
    assert.deepStrictEqual([...document.querySelector('.slfq-slot').children].map(child => child.className),
        ['slfq-icon', 'slfq-ai', 'slfq-name']);

    window.__slfqPre([entry(5)], null);
    assert.strictEqual(document.querySelector('.slfq-big'), null);
    window.__slfqPre([], null);
    assert.strictEqual(document.getElementById('slfq-bar').style.display, 'none');
    window.__slfqPre(null, null);
    assert.strictEqual(document.getElementById('slfq-bar'), null);
});

test('a click cancels only an entry that is cancellable with a parent id above 0', () => {
    const { window, document, posted } = page();
    window.__slfqPre([entry(5), entry(6, { isCancellable: false }), entry(0)], entry(4));
    for (const box of document.querySelectorAll('#slfq-bar .slfq-big, #slfq-bar .slfq-slot')) box.click();
    assert.deepStrictEqual(posted, ['slmod|fullqueue|cancel|4', 'slmod|fullqueue|cancel|5']);
});

test('past five slots, the countdown bar and the game bar keep five wide and scroll with the wheel', async () => {
    const { window, document } = page();
    const seven = [1, 2, 3, 4, 5, 6, 7].map(id => entry(id));
    window.__slfqPre(seven.slice(0, 5), null);
    const five = document.querySelector('.slfq-row');
    assert.strictEqual(five.style.maxWidth, '');
    assert.strictEqual(wheel(window, five.firstChild), false);
    window.__slfqPre(seven, null);
    const row = document.querySelector('.slfq-row');
    assert.strictEqual(row.style.maxWidth, '280px');
    assert.strictEqual(wheel(window, row.lastChild), true);
    assert.strictEqual(row.scrollLeft, 40);

    const gameBar = document.createElement('div');
    gameBar.className = 'action-queue';
    for (let index = 0; index < 7; index++) {
        const slot = gameBar.appendChild(document.createElement('div'));
        Object.defineProperty(slot, 'offsetLeft', { value: index * 60 });
    }
    document.body.appendChild(gameBar);
    await new Promise(resolve => setTimeout(resolve, 0));
    assert.strictEqual(gameBar.style.maxWidth, '300px');
    // Flex items would shrink into that width instead of scrolling.
    assert.ok([...gameBar.children].every(slot => slot.style.flexShrink === '0'));
    assert.strictEqual(wheel(window, gameBar.children[6]), true);
    assert.strictEqual(gameBar.scrollLeft, 40);
});
