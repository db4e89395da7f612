#!/bin/bash
# Starts the Azure AI Search stand-in (stubs/AzureSearch/server.js) once on https://127.0.0.1:8450
# (the TLS certificate run/connectors-setup.sh makes in /var/lib/rallaren-connectors), the service
# the Azure Search target tests (001/002, tests/CloudTargets.Tests) name as their Login; pid and log
# in site/run/AzureSearch/. It holds everything in memory: a restart starts from an empty service.
set -e
REPO="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$REPO/site/run/AzureSearch"
mkdir -p "$RUN"
if ! { [ -f "$RUN/azuresearch.pid" ] && kill -0 "$(cat "$RUN/azuresearch.pid")" 2>/dev/null; }; then
  nohup node "$REPO/stubs/AzureSearch/server.js" 8450 /var/lib/rallaren-connectors > "$RUN/azuresearch.log" 2>&1 &
  echo $! > "$RUN/azuresearch.pid"
fi
for i in $(seq 1 30); do curl -sk -o /dev/null https://127.0.0.1:8450/indexes && exit 0; sleep 0.5; done
echo "Azure Search stand-in did not answer on https://127.0.0.1:8450 (see $RUN/azuresearch.log)" >&2; exit 1
