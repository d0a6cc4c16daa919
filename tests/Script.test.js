// Runs the embedded client script (src/Script.js) in a browser's stead: a service worker container
// whose push manager grants a subscription, fetch and the page's hidden inputs.
const test = require("node:test");
const assert = require("node:assert");
const fs = require("fs");
const vm = require("vm");

function browser() {
    let current = null;
    const subscription = {
        endpoint: "http://127.0.0.1:8090/push/1",
        getKey: name => new Uint8Array(name === "p256dh" ? [1, 2, 3] : [4, 5]).buffer,
        unsubscribe: async () => { current = null; return true; }
    };
    const pushManager = {
        subscribe: async options => { assert.strictEqual(JSON.stringify(options), "{\"userVisibleOnly\":true}"); return current = subscription; },
        getSubscription: async () => current
    };
    const page = {
        sent: [], inputs: { E: {}, P: {}, A: {} }, Promise, btoa,
        navigator: { serviceWorker: { register: async url => { page.worker = url; return { pushManager }; } } },
        fetch: async (url, init) => { page.sent.push([init.method, url, JSON.parse(init.body)]); },
        document: { getElementById: id => page.inputs[id] }
    };
    vm.runInNewContext(fs.readFileSync(__dirname + "/../src/Script.js", "utf8"), page);
    return page;
}

const keys = { endpointUri: "http://127.0.0.1:8090/push/1", p256dh: "AQID", auth: "BAU=" };

test("Async: subscribes on registration, PUTs the subscription and DELETEs it on unsubscribe", async () => {
    const page = browser();
    const calls = await new Promise(resolve => {
        const calls = [];
        page.subscriber = new page.PushSubscriber("sw.js", "subscribe.ashx", s => { calls.push(s); if (calls.length === 1) page.subscriber.unsubscribe(); else resolve(calls); }, null, null, null, true);
    });
    assert.strictEqual(page.worker, "sw.js");
    assert.deepStrictEqual(page.sent, [["PUT", "subscribe.ashx", keys], ["DELETE", "subscribe.ashx", keys]]);
    assert.strictEqual(calls[0].endpoint, keys.endpointUri);
    assert.strictEqual(calls[1], null);
});

test("Form: fills the hidden inputs on subscribe, empties them on unsubscribe, sends nothing", async () => {
    const page = browser();
    const subscriber = new page.PushSubscriber("sw.js", null, null, "E", "P", "A", false);
    await subscriber.subscribe();
    assert.deepStrictEqual([page.inputs.E.value, page.inputs.P.value, page.inputs.A.value], [keys.endpointUri, keys.p256dh, keys.auth]);
    await subscriber.unsubscribe();
    assert.deepStrictEqual([page.inputs.E.value, page.inputs.P.value, page.inputs.A.value], ["", "", ""]);
    assert.deepStrictEqual(page.sent, []);
});
