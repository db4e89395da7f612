#!/bin/bash
# Starts the enrichment service stand-in (stubs/EnrichmentService/server.js) once on
# http://127.0.0.1:8447/api/process, the pipeline URL the enrichment pipeline tests (031) use;
# pid and log in site/run/Enrichment/.
set -e
REPO="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$REPO/site/run/Enrichment"
mkdir -p "$RUN"
if ! { [ -f "$RUN/enrichment.pid" ] && kill -0 "$(cat "$RUN/enrichment.pid")" 2>/dev/null; }; then
  nohup node "$REPO/stubs/EnrichmentService/server.js" 8447 > "$RUN/enrichment.log" 2>&1 &
  echo $! > "$RUN/enrichment.pid"
fi
for i in $(seq 1 30); do curl -s -o /dev/null http://127.0.0.1:8447/ && exit 0; sleep 0.5; done
echo "Enrichment stand-in did not answer on http://127.0.0.1:8447/ (see $RUN/enrichment.log)" >&2; exit 1
