// Run by the launcher in --smoke-test mode once the page has loaded: checks the page and its server, then reports back.
(async () => {
    try {
        const page = await fetch(location.href);
        const status = await (await fetch('/api/status')).json();
        chrome.webview.postMessage('AKAPEN_TEST:' + JSON.stringify({ pageStatus: page.status, instanceId: status.instanceId }));
    } catch (error) {
        chrome.webview.postMessage('AKAPEN_TEST:' + JSON.stringify({ error: String(error && error.message || error) }));
    }
})();
