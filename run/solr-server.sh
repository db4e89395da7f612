#!/bin/bash
# Starts the Solr stand-in (stubs/Solr/server.js) once on http://127.0.0.1:8448/solr, the Solr
# address (TextParam1) the Solr target tests (024/025, tests/Targets.Tests) use; pid and log in
# site/run/Solr/. It holds everything in memory: a restart starts from an empty Solr.
set -e
REPO="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$REPO/site/run/Solr"
mkdir -p "$RUN"
if ! { [ -f "$RUN/solr.pid" ] && kill -0 "$(cat "$RUN/solr.pid")" 2>/dev/null; }; then
  nohup node "$REPO/stubs/Solr/server.js" 8448 > "$RUN/solr.log" 2>&1 &
  echo $! > "$RUN/solr.pid"
fi
for i in $(seq 1 30); do curl -s -o /dev/null http://127.0.0.1:8448/solr/admin/cores && exit 0; sleep 0.5; done
echo "Solr stand-in did not answer on http://127.0.0.1:8448/solr (see $RUN/solr.log)" >&2; exit 1
