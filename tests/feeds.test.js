const { test, before, after } = require('node:test');
const assert = require('node:assert');
const { spawn, execFileSync } = require('node:child_process');
const fs = require('node:fs');
const net = require('node:net');
const path = require('node:path');
const { startCore } = require('./core');
const waitFor = require('./wait');

const { home, connection, stderr, log } = startCore();
execFileSync('cert-sync', ['--user', path.join(__dirname, '../stubs/localhost.crt')]);
const send = (request, argument) => connection.send(request, argument);
let feedsRefreshed = false;
connection.on('feeds-refreshed', () => { feedsRefreshed = true; });

const apps = path.join(home, 'apps');
function publish(app) {
  fs.writeFileSync(path.join(apps, app + '.rdp'), `full address:s:${app.toLowerCase()}.apps.test\nremoteapplicationprogram:s:||${app}\n`);
  fs.writeFileSync(path.join(apps, app + '.ico'), Buffer.from([0, 0, 1, 0]));
}
const programs = path.join(home, '.config/Microsoft/Windows/Start Menu/Programs');
const shortcut = (app, publisher = 'VeldatoApps') => path.join(programs, `${publisher} (RADC)`, `${app} (${publisher}).lnk`);
const workspaces = path.join(home, '.config/Microsoft/Workspaces');
const installed = (app, publisher = 'VeldatoApps') => [fs.existsSync(shortcut(app, publisher)),
  fs.readdirSync(workspaces).some((w) => fs.existsSync(path.join(workspaces, w, 'Resource', `${app} (${publisher}).rdp`)))];

const servers = [];
async function startRdweb(publisher) {
  const rdweb = spawn('node', [path.join(__dirname, '../stubs/rdweb.js'), apps, '0', publisher], { stdio: ['ignore', 'ignore', 'pipe'] });
  servers.push(rdweb);
  let said = '';
  rdweb.stderr.on('data', (d) => { said += d; });
  await waitFor(() => /localhost:(\d+)/.test(said), 'the feed server');
  return said.match(/localhost:(\d+)/)[1];
}
const credential = (domain) => JSON.stringify({ email: 'alice@' + domain, password: 'secret' });

let port;
before(async () => {
  fs.mkdirSync(apps);
  publish('Calc');
  publish('Notes');
  port = await startRdweb('VeldatoApps');
});
after(() => { connection.close(); servers.forEach((s) => s.kill()); });

test('add-feed subscribes once to the feed of the email\'s domain', async () => {
  assert.strictEqual(await send('add-feed', credential('localhost:' + port)), 'Success');
  for (const app of ['Calc', 'Notes']) assert.deepStrictEqual(installed(app), [true, true], app);
  assert.strictEqual(await send('add-feed', credential('localhost:' + port)), 'Success');
  assert.match(log(), /A Workspace has already been added for localhost:\d+/);

  const free = net.createServer().listen(0, '127.0.0.1');
  await new Promise((r) => free.on('listening', r));
  const freePort = free.address().port;
  free.close();
  assert.strictEqual(await send('add-feed', credential('localhost:' + freePort)), 'Failed to authenticate with the given credentials');
});

test('get-veldato-domains lists the subscribed apps by name with PNG icons', async () => {
  const [domain, ...others] = JSON.parse(await send('get-veldato-domains'));
  assert.deepStrictEqual(others, []);
  assert.match(domain.name, /VeldatoApps \(RADC\)$/);
  assert.deepStrictEqual(domain.apps.map((a) => a.name).sort(), ['Calc', 'Notes']);
  for (const app of domain.apps) assert.strictEqual(fs.readFileSync(app.iconPath).subarray(1, 4).toString(), 'PNG');
});

test('start-veldato-app starts only a shortcut of a VeldatoApps folder of the Start Menu', async () => {
  const outside = path.join(home, 'VeldatoApps (RADC)');
  fs.mkdirSync(outside);
  fs.copyFileSync(shortcut('Notes'), path.join(outside, 'Notes (VeldatoApps).lnk'));
  await send('start-veldato-app', path.join(outside, 'Notes (VeldatoApps).lnk'));
  assert.match(log(), /App is not a remote app shortcut!/);

  const [domain] = JSON.parse(await send('get-veldato-domains'));
  await send('start-veldato-app', domain.apps.find((a) => a.name === 'Calc').path);
  await waitFor(() => stderr().includes('mstsc: program ||Calc'), 'mstsc');
  assert.match(stderr(), /mstsc: host calc\.apps\.test/);
  assert.doesNotMatch(stderr(), /Notes/);
});

test('refresh-feeds drops apps no longer published and fetches new ones, in every subscribed feed', async () => {
  assert.strictEqual(await send('add-feed', credential('localhost:' + await startRdweb('MoreApps'))), 'Success');
  fs.rmSync(path.join(apps, 'Notes.rdp'));
  publish('Paint');
  assert.strictEqual(await send('refresh-feeds'), null);
  assert.ok(feedsRefreshed);
  for (const publisher of ['VeldatoApps', 'MoreApps']) {
    assert.deepStrictEqual(['Notes', 'Paint', 'Calc'].map((app) => installed(app, publisher)),
      [[false, false], [true, true], [true, true]], publisher);
  }
});
