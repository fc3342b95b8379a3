// Stand-in for an RD Web Access server's feed (https://<host>/rdweb/feed/webfeed.aspx), which can't be had here.
//   node stubs/rdweb.js <apps folder> <port> <publisher name>
// Serves https on 127.0.0.1:<port> with stubs/localhost.crt. Each <app>.rdp in the apps folder, with <app>.ico beside it,
// is one published app. A feed request without the cookie .ASPXAUTH gets a new session token in that cookie (Mono can't
// answer a Negotiate challenge, so none is sent and any credentials pass); with a token it issued, the feed XML, made at
// that moment from the apps folder, and each listed .ico and .rdp file. No token or an unknown one: 401.
const fs = require('fs');
const https = require('https');
const path = require('path');
const crypto = require('crypto');

const [appsFolder, port, publisher] = process.argv.slice(2);
const tokens = new Set();
const xml = (text) => text.replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/"/g, '&quot;');

function feed() {
  const resources = fs.readdirSync(appsFolder).filter((f) => f.endsWith('.rdp')).map((f) => {
    const app = path.basename(f, '.rdp');
    const url = '/rdweb/feed/' + encodeURIComponent(app);
    return `<Resource ID="${xml(app)}" Alias="${xml(app)}" Title="${xml(app)}" Type="RemoteApp">` +
      `<Icons><IconRaw FileType="Ico" FileURL="${url}.ico"/><Icon32 Dimensions="32x32" FileURL="${url}.ico"/></Icons>` +
      `<HostingTerminalServers><HostingTerminalServer><ResourceFile FileExtension=".rdp" URL="${url}.rdp"/>` +
      '</HostingTerminalServer></HostingTerminalServers></Resource>';
  });
  return '<?xml version="1.0" encoding="utf-8"?>\n' +
    '<ResourceCollection SchemaVersion="1.1" xmlns="http://schemas.microsoft.com/ts/2007/05/tswf">' +
    `<Publisher Name="${xml(publisher)}"><Resources>${resources.join('')}</Resources></Publisher></ResourceCollection>`;
}

https.createServer({
  key: fs.readFileSync(path.join(__dirname, 'localhost.key')),
  cert: fs.readFileSync(path.join(__dirname, 'localhost.crt')),
}, (req, res) => {
  const url = decodeURIComponent(req.url.split('?')[0]);
  const token = ((req.headers.cookie || '').match(/(?:^|;\s*)\.ASPXAUTH=([^;]*)/) || [])[1];
  console.error('rdweb:', req.method, url, token ? 'with a token' : 'without a token');
  const isFeed = url.toLowerCase() === '/rdweb/feed/webfeed.aspx';
  if (isFeed && token === undefined) {
    const newToken = crypto.randomBytes(16).toString('hex');
    tokens.add(newToken);
    res.setHeader('Set-Cookie', `.ASPXAUTH=${newToken}; path=/; HttpOnly`);
    return res.end('<html><body>RD Web Access</body></html>');
  }
  if (!tokens.has(token)) {
    res.statusCode = 401;
    return res.end();
  }
  if (isFeed) {
    res.setHeader('Content-Type', 'text/xml; charset=utf-8');
    return res.end(feed());
  }
  const file = path.join(appsFolder, path.basename(url));
  const listed = url === '/rdweb/feed/' + path.basename(url) && /\.(rdp|ico)$/.test(file) &&
    fs.existsSync(file.replace(/\.ico$/, '.rdp'));
  if (!listed || !fs.existsSync(file)) {
    res.statusCode = 404;
    return res.end();
  }
  res.end(fs.readFileSync(file));
}).listen(port, '127.0.0.1', function () {
  console.error(`rdweb: serving ${appsFolder} for ${publisher} on https://localhost:${this.address().port}`);
});
