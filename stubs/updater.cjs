// Stand-in for the product's updater (updater.cjs), which is not in this repository. The release
// server is replaced by a local feed: the JSON file named by POCKET_UPDATE_FEED, holding
// {"version", "notes", "package" (a file, relative to the feed's folder), "sha256"}. The current
// version is the one in version.txt beside this script. It prints the POCKET_UPDATER lines that
// PocketTray's UpdateWindow reads.
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');

const current = fs.readFileSync(path.join(__dirname, 'version.txt'), 'utf8').trim();

function report(item) { console.log('POCKET_UPDATER ' + JSON.stringify(item)); }

function newer(a, b) {
  const x = a.split('.').map(Number), y = b.split('.').map(Number);
  for (let i = 0; i < Math.max(x.length, y.length); i++) if ((x[i] || 0) !== (y[i] || 0)) return (x[i] || 0) > (y[i] || 0);
  return false;
}

/** The feed's offer when it is newer than the current version, else null. */
function offer() {
  const file = process.env.POCKET_UPDATE_FEED;
  if (!file) return null;
  const feed = JSON.parse(fs.readFileSync(file, 'utf8'));
  return newer(feed.version, current) ? Object.assign({}, feed, { package: path.resolve(path.dirname(file), feed.package) }) : null;
}

async function install(update) {
  const target = path.join(__dirname, '.local', 'update', path.basename(update.package));
  fs.mkdirSync(path.dirname(target), { recursive: true });
  const size = fs.statSync(update.package).size;
  const hash = crypto.createHash('sha256');
  const output = fs.createWriteStream(target);
  let copied = 0, shown = -1;
  for await (const chunk of fs.createReadStream(update.package, { highWaterMark: 64 * 1024 })) {
    output.write(chunk);
    hash.update(chunk);
    copied += chunk.length;
    const percent = size === 0 ? 100 : Math.floor(copied * 100 / size);
    if (percent !== shown) report({ type: 'downloading', percent: shown = percent });
  }
  if (size === 0) report({ type: 'downloading', percent: 100 });
  await new Promise((resolve, reject) => output.end(error => error ? reject(error) : resolve()));
  report({ type: 'verifying' });
  if (hash.digest('hex') !== String(update.sha256).toLowerCase()) throw new Error('安装包校验失败 (sha256)');
  report({ type: 'installing' });
}

async function main(args) {
  report({ type: 'checking' });
  const update = offer();
  if (!update) return report({ type: 'current', version: current });
  report({ type: 'available', version: update.version, notes: update.notes || '' });
  if (!args.includes('--check')) await install(update);
}

module.exports = { offer };

if (require.main === module) {
  main(process.argv.slice(2)).catch(error => {
    report({ type: 'error', message: error.message });
    console.error(error.message);
    process.exit(1);
  });
}
