#!/bin/bash
# Starts the Okta stand-in (stubs/Okta/server.js) once on http://127.0.0.1:8445/, the
# OktaDirectoryDomain the Okta directory tests (021) use; pid and log in site/run/Okta/.
set -e
REPO="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$REPO/site/run/Okta"
mkdir -p "$RUN"
if ! { [ -f "$RUN/okta.pid" ] && kill -0 "$(cat "$RUN/okta.pid")" 2>/dev/null; }; then
  nohup node "$REPO/stubs/Okta/server.js" 8445 > "$RUN/okta.log" 2>&1 &
  echo $! > "$RUN/okta.pid"
fi
for i in $(seq 1 30); do curl -s -o /dev/null http://127.0.0.1:8445/ && exit 0; sleep 0.5; done
echo "Okta stand-in did not answer on http://127.0.0.1:8445/ (see $RUN/okta.log)" >&2; exit 1
