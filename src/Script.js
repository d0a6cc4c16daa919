/*
 * PushSubscriber registers the service worker and subscribes to (or unsubscribes from) the browser's
 * push manager, then hands the subscription on: with a subscriberUrl as JSON { endpointUri, p256dh,
 * auth } in a PUT (DELETE on unsubscribe) to PushHandler, with field ids into the hidden inputs that
 * the next postback brings to WebPushControl. Keys are sent in standard Base64.
 */
function PushSubscriber(serviceWorkerUrl, subscriberUrl, callback, endpointId, p256dhId, authId, autoSubscribe) {
    var self = this;

    this.registration = navigator.serviceWorker.register(serviceWorkerUrl).then(function (registration) {
        if (autoSubscribe) self.subscribe();
        return registration;
    });

    function base64Key(subscription, name) {
        var key = subscription.getKey(name);
        return key ? btoa(String.fromCharCode.apply(null, new Uint8Array(key))) : "";
    }

    function handOn(method, subscription) {
        var values = { endpointUri: subscription.endpoint, p256dh: base64Key(subscription, "p256dh"), auth: base64Key(subscription, "auth") };
        if (endpointId) {
            var put = method === "PUT";
            document.getElementById(endpointId).value = put ? values.endpointUri : "";
            document.getElementById(p256dhId).value = put ? values.p256dh : "";
            document.getElementById(authId).value = put ? values.auth : "";
        }
        if (subscriberUrl) {
            return fetch(subscriberUrl, { method: method, credentials: "same-origin", headers: { "Content-Type": "application/json" }, body: JSON.stringify(values) });
        }
    }

    this.subscribe = function () {
        return self.registration.then(function (registration) {
            return registration.pushManager.subscribe({ userVisibleOnly: true });
        }).then(function (subscription) {
            return Promise.resolve(handOn("PUT", subscription)).then(function () {
                if (callback) callback(subscription);
                return subscription;
            });
        });
    };

    this.unsubscribe = function () {
        return self.registration.then(function (registration) {
            return registration.pushManager.getSubscription();
        }).then(function (subscription) {
            if (!subscription) return;
            return subscription.unsubscribe().then(function () {
                return handOn("DELETE", subscription);
            });
        }).then(function () {
            if (callback) callback(null);
        });
    };
}
