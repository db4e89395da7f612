#!/bin/bash
# Starts the Amazon Kendra stand-in (stubs/Kendra/server.js) once on http://127.0.0.1:8451, the
# Endpoint (TextParam4) the Kendra target tests (009/010, tests/CloudTargets.Tests) use; pid and
# log in site/run/Kendra/. Data sources and documents are held in memory: a restart starts empty.
set -e
REPO="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$REPO/site/run/Kendra"
mkdir -p "$RUN"
if ! { [ -f "$RUN/kendra.pid" ] && kill -0 "$(cat "$RUN/kendra.pid")" 2>/dev/null; }; then
  nohup node "$REPO/stubs/Kendra/server.js" 8451 > "$RUN/kendra.log" 2>&1 &
  echo $! > "$RUN/kendra.pid"
fi
for i in $(seq 1 30); do curl -s -o /dev/null -X POST http://127.0.0.1:8451/ && exit 0; sleep 0.5; done
echo "Kendra stand-in did not answer on http://127.0.0.1:8451 (see $RUN/kendra.log)" >&2; exit 1
