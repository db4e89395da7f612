#!/bin/bash
# Starts the Elasticsearch/OpenSearch stand-in (stubs/Elastic/server.js) once on
# http://127.0.0.1:8449 (as Elasticsearch 7; reached as http://localhost:8449, as 5.x), the
# address (ElasticUrl) the Elastic target tests (006/007/008, tests/ElasticTargets.Tests) use; pid
# and log in site/run/Elastic/. It holds everything in memory: a restart starts empty.
set -e
REPO="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$REPO/site/run/Elastic"
mkdir -p "$RUN"
if ! { [ -f "$RUN/elastic.pid" ] && kill -0 "$(cat "$RUN/elastic.pid")" 2>/dev/null; }; then
  nohup node "$REPO/stubs/Elastic/server.js" 8449 > "$RUN/elastic.log" 2>&1 &
  echo $! > "$RUN/elastic.pid"
fi
for i in $(seq 1 30); do curl -s -o /dev/null -u elastic:elastic-secret http://127.0.0.1:8449/ && exit 0; sleep 0.5; done
echo "Elastic stand-in did not answer on http://127.0.0.1:8449 (see $RUN/elastic.log)" >&2; exit 1
