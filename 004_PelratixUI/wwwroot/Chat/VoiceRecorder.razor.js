// The hold-to-record gesture on the microphone button: a press starts (PressAsync), sliding up locks the recording
// (Lock), sliding toward the start cancels it (CancelAsync), letting go sends it (ReleaseAsync). From the keyboard,
// a press starts a locked recording at once.
const LOCK = 60, CANCEL = 100;

export function watch(mic, owner) {
    const call = name => owner.invokeMethodAsync(name).catch(() => { });
    let from = null;

    const down = e => {
        if (e.button !== 0)
            return;
        e.preventDefault();
        mic.setPointerCapture(e.pointerId);
        from = [e.clientX, e.clientY];
        call('PressAsync');
    };
    const move = e => {
        if (!from)
            return;
        const across = (e.clientX - from[0]) * (getComputedStyle(mic).direction === 'rtl' ? -1 : 1);
        if (from[1] - e.clientY > LOCK) {
            from = null;
            call('Lock');
        } else if (-across > CANCEL) {
            from = null;
            call('CancelAsync');
        }
    };
    const up = e => {
        if (!from)
            return;
        from = null;
        call(e.type === 'pointercancel' ? 'CancelAsync' : 'ReleaseAsync');
    };
    const click = async e => {
        if (e.detail === 0) {
            await call('PressAsync');
            call('Lock');
        }
    };
    const menu = e => e.preventDefault();

    const on = [['pointerdown', down], ['pointermove', move], ['pointerup', up], ['pointercancel', up], ['click', click],
        ['contextmenu', menu]];
    on.forEach(([name, fn]) => mic.addEventListener(name, fn));
    return { dispose: () => on.forEach(([name, fn]) => mic.removeEventListener(name, fn)) };
}
