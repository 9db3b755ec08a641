// The <dialog> of Design.Sheet (a modal bottom sheet) and of ContextMenu (class "context": modeless, over the page).
// Escape, a press on the backdrop and, for a sheet, a drag of its handle far enough down ask .NET to DismissAsync;
// crossing that distance mid-drag calls Cross (a haptic). Closing waits for any exit animation.
const watched = new WeakMap();
const FAR = 120;

export function open(dialog, owner) {
    forget(dialog);
    delete dialog.dataset.closing;
    const dismiss = () => owner.invokeMethodAsync('DismissAsync').catch(() => { });
    const isContext = dialog.classList.contains('context');

    const cancel = e => { e.preventDefault(); dismiss(); };
    const key = e => { if (e.key === 'Escape') cancel(e); };
    const click = e => {
        if (e.target !== dialog)
            return;
        const box = dialog.getBoundingClientRect();
        const outside = e.clientX < box.left || e.clientX > box.right || e.clientY < box.top || e.clientY > box.bottom;
        if (isContext || outside)
            dismiss();
    };

    // The drag: from the handle or the header, downwards only.
    let from = null, crossed = false;
    const down = e => {
        if (isContext || !e.target.closest('.handle, header') || e.target.closest('button'))
            return;
        from = e.clientY;
        crossed = false;
        dialog.setPointerCapture(e.pointerId);
    };
    const move = e => {
        if (from === null)
            return;
        const by = Math.max(0, e.clientY - from);
        dialog.style.translate = `0 ${by}px`;
        if ((by > FAR) !== crossed) {
            crossed = by > FAR;
            owner.invokeMethodAsync('Cross').catch(() => { });
        }
    };
    const up = () => {
        if (from === null)
            return;
        from = null;
        dialog.style.translate = '';
        if (crossed)
            dismiss();
    };

    // A modeless context menu hears Escape wherever the focus is.
    const keys = isContext ? document : dialog;
    const on = [['cancel', cancel], ['click', click], ['pointerdown', down], ['pointermove', move], ['pointerup', up],
        ['pointercancel', up]];
    on.forEach(([name, fn]) => dialog.addEventListener(name, fn));
    keys.addEventListener('keydown', key);
    watched.set(dialog, () => {
        on.forEach(([name, fn]) => dialog.removeEventListener(name, fn));
        keys.removeEventListener('keydown', key);
    });

    if (!dialog.open)
        isContext ? dialog.show() : dialog.showModal();
}

export async function close(dialog) {
    forget(dialog);
    if (!dialog.open)
        return;
    dialog.dataset.closing = '';
    await new Promise(requestAnimationFrame);
    await Promise.all(dialog.getAnimations({ subtree: true }).map(animation => animation.finished.catch(() => { })));
    // A reopen while the exit played cancelled the close.
    if ('closing' in dialog.dataset) {
        delete dialog.dataset.closing;
        dialog.close();
    }
}

export function forget(dialog) {
    watched.get(dialog)?.();
    watched.delete(dialog);
}
