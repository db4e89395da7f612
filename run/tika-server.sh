#!/bin/bash
# Starts the Tika stand-in (stubs/Tika/server.js) once on http://127.0.0.1:8446/, the
# TextExtractionPort the crawl engine (029) and tests/Crawl.Tests use; pid and log in site/run/Tika/.
# Needs Debian's poppler-utils (pdftotext, pdfinfo) for PDF documents.
set -e
REPO="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$REPO/site/run/Tika"
mkdir -p "$RUN"
if ! { [ -f "$RUN/tika.pid" ] && kill -0 "$(cat "$RUN/tika.pid")" 2>/dev/null; }; then
  nohup node "$REPO/stubs/Tika/server.js" 8446 > "$RUN/tika.log" 2>&1 &
  echo $! > "$RUN/tika.pid"
fi
for i in $(seq 1 30); do curl -s -o /dev/null http://127.0.0.1:8446/ && exit 0; sleep 0.5; done
echo "Tika stand-in did not answer on http://127.0.0.1:8446/ (see $RUN/tika.log)" >&2; exit 1
