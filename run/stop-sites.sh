#!/bin/bash
# Stops the connector sites that run/connector-site.sh started (their nginx and fastcgi server).
RUN="$(cd "$(dirname "$0")/.." && pwd)/site/run"
for d in "$RUN"/*/; do
  [ -f "$d/nginx.pid" ] && kill "$(cat "$d/nginx.pid")" 2>/dev/null
  [ -f "$d/fastcgi.pid" ] && kill "$(cat "$d/fastcgi.pid")" 2>/dev/null
done
exit 0
