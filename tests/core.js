// Starts core.exe under mono through electron-cgi, as 002_core/example.js does, with a HOME of its own
// that also holds the WMI repository of the System.Management stand-in.
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');
const core = require('../002_core/example.js');

const logFile = path.join(__dirname, '../002_core/bin/Debug/net48/log.txt');

exports.startCore = () => {
  const home = fs.mkdtempSync(path.join(os.tmpdir(), 'core-'));
  process.env.HOME = home;
  process.env.WMI_REPOSITORY = path.join(home, 'wmi.json');
  delete process.env.XDG_CONFIG_HOME;
  process.chdir(home);
  let stderr = '';
  const connection = core().onStderr((d) => { stderr += d; }).build();
  const logStart = fs.existsSync(logFile) ? fs.statSync(logFile).size : 0;
  return {
    home, connection,
    stderr: () => stderr,
    log: () => fs.readFileSync(logFile, 'utf8').slice(logStart), // what core logged since it started
  };
};
