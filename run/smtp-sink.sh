#!/bin/bash
# Starts the SMTP sink (stubs/SmtpSink/server.js) once on 127.0.0.1:2525, the SMTP server the job
# e-mail tests (017) configure; each message it gets is stored in site/run/SmtpSink/mail/, where
# the tests read it. Installs the sink's npm package (smtp-server) on first use; pid and log in
# site/run/SmtpSink/.
set -e
REPO="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$REPO/site/run/SmtpSink"
mkdir -p "$RUN/mail"
[ -d "$REPO/stubs/SmtpSink/node_modules/smtp-server" ] || (cd "$REPO/stubs/SmtpSink" && npm install --silent --no-audit --no-fund >/dev/null)
if ! { [ -f "$RUN/smtp-sink.pid" ] && kill -0 "$(cat "$RUN/smtp-sink.pid")" 2>/dev/null; }; then
  nohup node "$REPO/stubs/SmtpSink/server.js" 2525 "$RUN/mail" > "$RUN/smtp-sink.log" 2>&1 &
  echo $! > "$RUN/smtp-sink.pid"
fi
for i in $(seq 1 30); do (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null && exit 0; sleep 0.5; done
echo "SMTP sink did not answer on 127.0.0.1:2525 (see $RUN/smtp-sink.log)" >&2; exit 1
