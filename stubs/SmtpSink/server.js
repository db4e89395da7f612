// Stand-in for the mail server of the configuration's SMTP settings, to which
// DorbeRex.Toolkit.Common's SmtpServerProvider sends job e-mail; for local runs only: plain SMTP on
// 127.0.0.1, no authentication, no TLS. Accepts every message and stores it, raw as received
// (headers and body), as <folder>/<time>-<n>.eml, where the tests that send mail read it.
// Usage: node server.js [port, default 2525] [folder]
const fs = require('fs'), path = require('path');
const { SMTPServer } = require('smtp-server');
const port = Number(process.argv[2] || 2525);
const folder = path.resolve(process.argv[3] || path.join(__dirname, 'mail'));
fs.mkdirSync(folder, { recursive: true });
let count = 0;

const server = new SMTPServer({
  authOptional: true,
  disabledCommands: ['STARTTLS', 'AUTH'],
  logger: false,
  onData(stream, session, callback) {
    const chunks = [];
    stream.on('data', (c) => chunks.push(c));
    stream.on('end', () => {
      // The envelope first, as X- headers, so a test sees whom the client addressed.
      const envelope = `X-Envelope-From: ${session.envelope.mailFrom && session.envelope.mailFrom.address}\r\n`
        + `X-Envelope-To: ${session.envelope.rcptTo.map((r) => r.address).join(', ')}\r\n`;
      const name = `${Date.now()}-${++count}.eml`;
      // Written under another name and renamed, so a reader never sees half a message.
      fs.writeFileSync(path.join(folder, name + '.part'), Buffer.concat([Buffer.from(envelope), ...chunks]));
      fs.renameSync(path.join(folder, name + '.part'), path.join(folder, name));
      callback();
    });
  },
});
server.on('error', (e) => console.error(e));
server.listen(port, '127.0.0.1', () => console.log(`SMTP sink on 127.0.0.1:${port}, storing to ${folder}`));
