/*
 * Script functions App calls through IJSRuntime.
 */
window.userValidityClient = {
    // Scrolls the whole page to its end; App asks for it once after a render that set its flag.
    scrollBettingPageToBottom() {
        const page = document.scrollingElement || document.documentElement;
        page.scrollTo({ top: page.scrollHeight, behavior: "smooth" });
    }
};
