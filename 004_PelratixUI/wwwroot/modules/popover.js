// Shows a popover="manual" element (the incoming-call banner) until the handle is disposed.
export function show(element) {
    element.showPopover();
    return {
        dispose() {
            if (element.isConnected && element.matches(':popover-open'))
                element.hidePopover();
        }
    };
}
