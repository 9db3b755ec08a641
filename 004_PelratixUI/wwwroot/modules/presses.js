// Opens a menu for an item inside a container on a long press or a secondary click. Items carry data-{key}="id";
// .NET's `method` gets (id, top, left, width, height, viewportWidth, viewportHeight), the rectangle of the item itself.
const HOLD = 500, SLOP = 10;

export function watch(container, owner, key, method) {
    const selector = `[data-${key}]`;
    let timer = 0, start = null, fired = false;

    const open = item => {
        const box = item.getBoundingClientRect();
        owner.invokeMethodAsync(method, item.dataset[key], box.top, box.left, box.width, box.height, innerWidth, innerHeight)
            .catch(() => { });
    };
    const stop = () => { clearTimeout(timer); timer = 0; start = null; };

    const down = e => {
        fired = false;
        const item = e.target.closest(selector);
        if (e.pointerType === 'mouse' || !item || !container.contains(item))
            return;
        start = [e.clientX, e.clientY];
        timer = setTimeout(() => { fired = true; stop(); navigator.vibrate?.(10); open(item); }, HOLD);
    };
    const move = e => {
        if (start && Math.hypot(e.clientX - start[0], e.clientY - start[1]) > SLOP)
            stop();
    };
    const menu = e => {
        const item = e.target.closest(selector);
        if (!item || !container.contains(item))
            return;
        e.preventDefault();
        if (!fired)
            open(item);
    };
    // A press that opened the menu is not also a click on the bubble.
    const click = e => { if (fired) { e.preventDefault(); e.stopPropagation(); fired = false; } };

    container.addEventListener('pointerdown', down);
    container.addEventListener('pointermove', move);
    container.addEventListener('pointerup', stop);
    container.addEventListener('pointercancel', stop);
    container.addEventListener('contextmenu', menu);
    container.addEventListener('click', click, true);
    return {
        dispose() {
            stop();
            container.removeEventListener('pointerdown', down);
            container.removeEventListener('pointermove', move);
            container.removeEventListener('pointerup', stop);
            container.removeEventListener('pointercancel', stop);
            container.removeEventListener('contextmenu', menu);
            container.removeEventListener('click', click, true);
        }
    };
}
