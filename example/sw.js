// The example's service worker: shows each pushed text as a notification.
self.addEventListener("push", function (event) {
    event.waitUntil(self.registration.showNotification("Web Push", { body: event.data ? event.data.text() : "" }));
});
