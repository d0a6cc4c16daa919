/*
 * Stand-in for the browsers' push service and for FCM, the servers that PushPublisher sends to and
 * that cannot be had here. It holds subscriptions in memory, decrypts what is pushed to them (aesgcm,
 * through http_ece), prints and keeps the texts; /fcm/send delivers by subscription id as a token.
 *
 *   POST /subscribe       a new subscription: { endpoint, p256dh, auth }, keys in standard Base64
 *   POST /push/<id>       an encrypted push: 201, 400 when it does not decrypt, 410 for an id not held
 *   DELETE /push/<id>     drops the subscription, as when a user revokes it
 *   GET /push/<id>        the texts delivered to it, as JSON
 *   POST /fcm/send        FCM's JSON API: { to } or { registration_ids }, 401 without Authorization
 *
 * Listens on 127.0.0.1, port 8090 unless PORT says otherwise.
 */
const http = require("http");
const crypto = require("crypto");
const ece = require("http_ece");

const port = Number(process.env.PORT || 8090);
const subscriptions = new Map();
const delivered = new Map();
let lastId = 0;

function deliver(id, text) {
    console.log("push " + id + ": " + text);
    delivered.set(id, (delivered.get(id) || []).concat(text));
}

// "keyid=p256dh;dh=..." gives { keyid: "p256dh", dh: "..." }
function params(header) {
    const result = {};
    for (const part of (header || "").split(/[;,]/)) {
        const at = part.indexOf("=");
        if (at > 0) result[part.slice(0, at).trim()] = part.slice(at + 1).trim();
    }
    return result;
}

function answer(response, status, body) {
    response.writeHead(status, body === undefined ? {} : { "Content-Type": "application/json" });
    response.end(body === undefined ? undefined : JSON.stringify(body));
}

function push(id, request, body, response) {
    const subscription = subscriptions.get(id);
    if (!subscription) return answer(response, 410);
    let text;
    try {
        text = ece.decrypt(body, {
            version: "aesgcm",
            privateKey: subscription.keys,
            authSecret: subscription.auth,
            dh: params(request.headers["crypto-key"]).dh,
            salt: params(request.headers["encryption"]).salt
        }).toString("utf8");
    } catch (error) {
        return answer(response, 400, { error: error.message });
    }
    deliver(id, text);
    answer(response, 201);
}

function fcm(request, body, response) {
    if (!request.headers.authorization) return answer(response, 401);
    const message = JSON.parse(body.toString("utf8"));
    const results = (message.registration_ids || [message.to]).map(token => {
        if (!subscriptions.has(token)) return { error: "NotRegistered" };
        deliver(token, JSON.stringify(message.data));
        return { message_id: "0:" + crypto.randomBytes(8).toString("hex") };
    });
    const success = results.filter(result => result.message_id).length;
    answer(response, 200, { multicast_id: Date.now(), success, failure: results.length - success, canonical_ids: 0, results });
}

http.createServer((request, response) => {
    const chunks = [];
    request.on("data", chunk => chunks.push(chunk));
    request.on("end", () => {
        const body = Buffer.concat(chunks);
        const id = (request.url.match(/^\/push\/([^/?]+)/) || [])[1];
        if (request.method === "POST" && request.url === "/subscribe") {
            const keys = crypto.createECDH("prime256v1");
            keys.generateKeys();
            const subscription = { keys, auth: crypto.randomBytes(16) };
            const newId = String(++lastId);
            subscriptions.set(newId, subscription);
            answer(response, 200, { endpoint: "http://127.0.0.1:" + port + "/push/" + newId, p256dh: keys.getPublicKey("base64"), auth: subscription.auth.toString("base64") });
        } else if (id && request.method === "POST") {
            push(id, request, body, response);
        } else if (id && request.method === "DELETE") {
            subscriptions.delete(id);
            answer(response, 204);
        } else if (id && request.method === "GET") {
            answer(response, 200, delivered.get(id) || []);
        } else if (request.method === "POST" && request.url === "/fcm/send") {
            fcm(request, body, response);
        } else {
            answer(response, 404);
        }
    });
}).listen(port, "127.0.0.1", () => console.log("push service stand-in on http://127.0.0.1:" + port));
