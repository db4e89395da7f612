#!/bin/bash
# Stops what the run/ scripts started: every process whose pid file is under site/run/<Name>/
# (nginx, the fastcgi server, azurite and the stand-in servers).
RUN="$(cd "$(dirname "$0")/.." && pwd)/site/run"
for f in "$RUN"/*/*.pid; do
  [ -f "$f" ] && kill "$(cat "$f")" 2>/dev/null
  rm -f "$f"
done
exit 0
