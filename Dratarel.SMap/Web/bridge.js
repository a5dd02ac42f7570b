/* Stand-in for the map page's bridge: not the real one, which drives a map engine in the browser.
   It keeps the host's commands and says the page is ready; what the page would answer, the
   WebView2 stand-in (stubs/WebView2) does. */
window.smapBridge = {
  commands: [],
  run(command) { this.commands.push(command); }
};
window.chrome?.webview?.postMessage({ type: "ready" });
