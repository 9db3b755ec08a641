// The popover="auto" menu of Glass.Menu: placed beside an anchor or at a point, closed by the browser on a press
// outside it or here on a choice, and reported to .NET through ClosedAsync. A MenuSub header ([data-submenu]) opens
// the nested popover that follows it.
const owners = new WeakMap();
const EDGE = 8;

export function openAt(menu, anchor, isByKeyboard, owner, isEnd) {
    show(menu, owner);
    const box = anchor.getBoundingClientRect(), size = menu.getBoundingClientRect();
    const left = isEnd ? box.right - size.width : box.left;
    const top = box.bottom + EDGE + size.height <= innerHeight ? box.bottom + EDGE : box.top - EDGE - size.height;
    place(menu, left, top);
    if (isByKeyboard)
        items(menu)[0]?.focus();
}

export function openAtPoint(menu, x, y, owner, above) {
    show(menu, owner);
    const size = menu.getBoundingClientRect();
    const left = x + size.width + EDGE <= innerWidth ? x : x - size.width;
    const top = y + size.height + EDGE <= innerHeight ? y : (above ?? y) - size.height;
    place(menu, left, top);
}

function show(menu, owner) {
    if (!owners.has(menu)) {
        menu.addEventListener('toggle', e => {
            if (e.target === menu && e.newState === 'closed')
                owners.get(menu)?.invokeMethodAsync('ClosedAsync').catch(() => { });
        });
        menu.addEventListener('click', e => {
            const header = e.target.closest('[data-submenu]');
            if (header)
                return openSub(header, e.detail === 0);
            // A choice closes the menu, after its own click has gone through (a label still opens its file picker).
            if (e.target.closest('[role^=menuitem]'))
                setTimeout(() => menu.matches(':popover-open') && menu.hidePopover());
        });
        menu.addEventListener('keydown', e => {
            const panel = document.activeElement?.closest('[popover]') ?? menu;
            const all = items(panel), at = all.indexOf(document.activeElement);
            const step = { ArrowDown: 1, ArrowUp: -1 }[e.key];
            if (step && all.length) {
                e.preventDefault();
                all[(at + step + all.length) % all.length].focus();
            } else if (e.key === 'ArrowRight' && document.activeElement?.matches('[data-submenu]')) {
                e.preventDefault();
                openSub(document.activeElement, true);
            } else if (e.key === 'ArrowLeft' && panel !== menu) {
                e.preventDefault();
                panel.hidePopover();
                panel.previousElementSibling?.focus();
            }
        });
    }
    owners.set(menu, owner);
    if (!menu.matches(':popover-open'))
        menu.showPopover();
}

// Nested in the open menu, the submenu keeps it open; it stands beside its header, else on the other side.
function openSub(header, isByKeyboard) {
    const sub = header.nextElementSibling;
    if (!sub?.hasAttribute('popover'))
        return;
    if (!sub.matches(':popover-open')) {
        sub.showPopover();
        header.setAttribute('aria-expanded', 'true');
        sub.addEventListener('toggle', () => header.setAttribute('aria-expanded', 'false'), { once: true });
    }
    const box = header.getBoundingClientRect(), width = sub.getBoundingClientRect().width;
    place(sub, box.right + width + EDGE <= innerWidth ? box.right : box.left - width, box.top);
    if (isByKeyboard)
        items(sub)[0]?.focus();
}

function place(panel, left, top) {
    const size = panel.getBoundingClientRect();
    Object.assign(panel.style, {
        position: 'fixed', inset: 'auto', margin: '0',
        left: Math.max(EDGE, Math.min(left, innerWidth - size.width - EDGE)) + 'px',
        top: Math.max(EDGE, Math.min(top, innerHeight - size.height - EDGE)) + 'px'
    });
}

// The rows of this panel, not of a submenu inside it.
const items = panel => [...panel.querySelectorAll('[role^=menuitem]:not([aria-disabled=true])')]
    .filter(item => item.closest('[popover]') === panel);
