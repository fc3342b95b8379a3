const { test } = require('node:test');
const assert = require('node:assert');
const { spawn, execFileSync } = require('node:child_process');
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');
const waitFor = require('./wait');

const exe = path.join(__dirname, '../001_FileWatcher/bin/Debug/net48/FileWatcher.exe');

test('a finished job of this user goes to the print server once, one of another user does not', async (t) => {
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'filewatcher-'));
  // Mono checks the Windows path as one file name in the working directory, then runs it with / for \.
  const server = path.join(dir, 'C:/ProgramData/Zaldenor/PrintServer/EVCServer.exe');
  fs.mkdirSync(path.dirname(server), { recursive: true });
  fs.copyFileSync(path.join(__dirname, '../stubs/EVCServer'), server);
  fs.symlinkSync(server, path.join(dir, 'C:\\ProgramData\\Zaldenor\\PrintServer\\EVCServer.exe'));

  const watcher = spawn('xvfb-run', ['-a', 'mono', exe], {
    cwd: dir, detached: true, stdio: ['ignore', 'pipe', 'inherit'],
    env: { ...process.env, MONO_EVENTLOG_TYPE: 'local:' + path.join(dir, 'eventlog') },
  });
  t.after(() => process.kill(-watcher.pid, 'SIGKILL'));
  let out = '';
  watcher.stdout.on('data', (d) => { out += d; });

  const user = os.userInfo().username;
  const queue = path.join(dir, 'C:\\ProgramData\\Zaldenor\\print\\queue');
  await waitFor(() => fs.existsSync(queue), 'the queue folder');
  const sent = `PrintServer output>> job-${user}.xps 11 bytes`;
  await waitFor(() => {
    fs.writeFileSync(path.join(queue, 'other-someoneelse.xps'), 'not for me');
    fs.writeFileSync(path.join(queue, `job-${user}.xps`), 'page one...');
    return out.includes(sent);
  }, sent);
  assert.doesNotMatch(out, /someoneelse/);

  // A change event that is no new write (here the times set again) sends the job no second time.
  const once = path.join(queue, `once-${user}.xps`);
  fs.writeFileSync(once, 'page two');
  await waitFor(() => out.includes(`once-${user}.xps`), 'the job once');
  execFileSync('touch', ['-r', once, once]);
  fs.writeFileSync(path.join(queue, `last-${user}.xps`), 'page three');
  await waitFor(() => out.includes(`last-${user}.xps`), 'the last job');
  assert.strictEqual(out.split(`once-${user}.xps`).length, 2);

  const logDir = path.join(dir, 'eventlog/Application');
  const log = fs.readdirSync(logDir).filter((f) => f.endsWith('.log'))
    .map((f) => fs.readFileSync(path.join(logDir, f), 'utf8')).join('\n');
  assert.match(log, new RegExp('Monitoring jobs for user ' + user));
});
