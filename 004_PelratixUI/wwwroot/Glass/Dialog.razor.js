// The modal <dialog> of Glass.Dialog and PhotoViewer. The browser never closes it by itself: Escape (or a phone's back)
// asks .NET to dismiss it through DismissAsync, which a blocking dialog does not do.
const watched = new WeakMap();

export function open(dialog, owner, isBlocking) {
    forget(dialog);
    const cancel = e => {
        e.preventDefault();
        if (!isBlocking)
            owner.invokeMethodAsync('DismissAsync').catch(() => { });
    };
    const key = e => { if (e.key === 'Escape') cancel(e); };
    dialog.addEventListener('cancel', cancel);
    dialog.addEventListener('keydown', key);
    watched.set(dialog, () => {
        dialog.removeEventListener('cancel', cancel);
        dialog.removeEventListener('keydown', key);
    });
    if (!dialog.open)
        dialog.showModal();
}

export function close(dialog) {
    forget(dialog);
    if (dialog.open)
        dialog.close();
}

export function forget(dialog) {
    watched.get(dialog)?.();
    watched.delete(dialog);
}
