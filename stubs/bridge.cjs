// Stand-in for the product's Node bridge (bridge.cjs), which is not in this repository. It speaks
// the line protocol that PocketTray reads: POCKET_STATUS, POCKET_PAIR and POCKET_UPDATE lines on
// stdout, and the commands "pair" and "shutdown" on stdin. Its settings come from the environment
// that node's --env-file fills from .local/bridge.env.
const fs = require('fs');
const http = require('http');
const https = require('https');
const crypto = require('crypto');
const readline = require('readline');
const QRCode = require('qrcode');
const { offer } = require('./updater.cjs');

const env = process.env;
const host = env.BIND_HOST || '127.0.0.1';
const secure = Boolean(env.TLS_CERT && env.TLS_KEY);
const invitations = new Map();
let url = '';

function emit(prefix, value) { console.log(prefix + ' ' + JSON.stringify(value)); }

function handle(request, response) {
  // A phone presents an invitation's token; each token is good once, until it expires.
  const token = new URL(request.url, url).searchParams.get('token');
  const expiresAt = invitations.get(token);
  const valid = expiresAt !== undefined && Date.now() < expiresAt;
  invitations.delete(token);
  response.writeHead(valid ? 200 : 403, { 'content-type': 'application/json' });
  response.end(JSON.stringify({ paired: valid }));
}

async function pair() {
  try {
    if (!url) throw new Error('桥接尚未就绪');
    const token = crypto.randomBytes(16).toString('hex');
    const expiresAt = Date.now() + 5 * 60 * 1000;
    invitations.set(token, expiresAt);
    const binding = url + '/pair?token=' + token;
    const answer = { png: await QRCode.toDataURL(binding), binding, expiresAt };
    if (env.RELAY_URL) {
      // The same invitation through the relay; the bridge's key to the relay stays here, the
      // phone gets only the bridge's id derived from it.
      const bridge = crypto.createHash('sha256').update(env.RELAY_BRIDGE_KEY || '').digest('hex').slice(0, 16);
      answer.wechatBinding = env.RELAY_URL + '?bridge=' + bridge + '&token=' + token;
      answer.wechatPng = await QRCode.toDataURL(answer.wechatBinding);
    }
    emit('POCKET_PAIR', answer);
  } catch (error) {
    emit('POCKET_PAIR', { error: error.message });
  }
}

emit('POCKET_STATUS', { state: 'starting' });
let server;
try {
  server = secure
    ? https.createServer({ cert: fs.readFileSync(env.TLS_CERT), key: fs.readFileSync(env.TLS_KEY) }, handle)
    : http.createServer(handle);
  server.on('error', error => { console.error('bridge: cannot listen on ' + host + ':' + env.PORT + ': ' + error.message); process.exit(1); });
  server.listen(Number(env.PORT), host, () => {
    url = (secure ? 'https' : 'http') + '://' + (host.includes(':') ? '[' + host + ']' : host) + ':' + server.address().port;
    emit('POCKET_STATUS', { state: 'ready', url });
    try {
      const update = offer();
      if (update) emit('POCKET_UPDATE', { version: update.version });
    } catch (error) { console.error('bridge: update check failed: ' + error.message); }
  });
} catch (error) {
  console.error('bridge: cannot listen on ' + host + ':' + env.PORT + ': ' + error.message);
  process.exit(1);
}

function shutdown() { server.close(() => process.exit(0)); setTimeout(() => process.exit(0), 1000).unref(); }
readline.createInterface({ input: process.stdin }).on('line', line => {
  if (line.trim() === 'pair') pair();
  else if (line.trim() === 'shutdown') shutdown();
}).on('close', shutdown);
