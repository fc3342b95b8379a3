// The Electron front end's part and no more: starts core through electron-cgi, as the front end does, sends one request,
// prints the answer and any request that core sends back, and closes.
//   node 002_core/example.js <request> [argument]
const path = require('path');
const { ConnectionBuilder } = require('electron-cgi');

process.env.MONO_IOMAP = 'all';
process.env.PATH = path.join(__dirname, '../stubs/bin') + path.delimiter + process.env.PATH;

const core = () => new ConnectionBuilder().connectTo('mono', path.join(__dirname, 'bin/Debug/net48/core.exe'));
module.exports = core;

if (require.main === module) {
  const [request, argument] = process.argv.slice(2);
  const connection = core().build();
  connection.on('feeds-refreshed', () => console.log('core sent: feeds-refreshed'));
  connection.send(request, argument)
    .then((answer) => console.log(answer), (error) => console.log('error:', error))
    .finally(() => connection.close());
}
