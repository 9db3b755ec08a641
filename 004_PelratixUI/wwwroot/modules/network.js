// Tells .NET (BrowserNetwork.Report) whether the browser believes it is online, now and at each change.
export function watch(owner) {
    const report = () => owner.invokeMethodAsync('Report', navigator.onLine).catch(() => { });
    addEventListener('online', report);
    addEventListener('offline', report);
    report();
    return {
        dispose() {
            removeEventListener('online', report);
            removeEventListener('offline', report);
        }
    };
}
