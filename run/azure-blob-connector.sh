#!/bin/bash
# Starts the Azure Blob connector site (004) on http://127.0.0.1:8004/ with what it reaches:
# azurite (storage emulator, https on 127.0.0.1:443 for devstoreaccount1.blob.localhost, bearer
# tokens checked) and the local stand-ins for the login (8441), management (8442) and Graph (8443)
# endpoints that Web.config points at; then uploads the sample blobs of the README.
# Needs run/connectors-setup.sh once (as root) and a built site/AzureBlob.
set -e
REPO="$(cd "$(dirname "$0")/.." && pwd)"
STATE=/var/lib/rallaren-connectors; RUN="$REPO/site/run/AzureBlob"
[ -f "$STATE/tls.pem" ] || { echo "run run/connectors-setup.sh first" >&2; exit 1; }
mkdir -p "$RUN/azurite"
start() { # name, command...: starts a background process once, keeping its pid in $RUN/<name>.pid
  local name=$1; shift
  if [ -f "$RUN/$name.pid" ] && kill -0 "$(cat "$RUN/$name.pid")" 2>/dev/null; then return; fi
  nohup "$@" > "$RUN/$name.log" 2>&1 &
  echo $! > "$RUN/$name.pid"
}
start azurite azurite-blob --blobHost 127.0.0.1 --blobPort 443 --cert "$STATE/tls.pem" --key "$STATE/tls-key.pem" \
  --oauth basic --location "$RUN/azurite" --silent --disableTelemetry
start login node "$REPO/stubs/AzureLogin/server.js" 8441 "$STATE"
start management node "$REPO/stubs/AzureManagement/server.js" 8442 "$STATE"
start graph node "$REPO/stubs/GraphApi/server.js" 8443 "$STATE"
for port in 443 8441 8442 8443; do
  for i in $(seq 1 30); do curl -s -o /dev/null --cacert "$STATE/tls.pem" "https://127.0.0.1:$port/" && break; sleep 0.5; done
done
node "$REPO/run/upload-blobs.js" "$STATE/tls.pem"
if [ -f "$RUN/fastcgi.pid" ] && kill -0 "$(cat "$RUN/fastcgi.pid")" 2>/dev/null; then echo "AzureBlob already up on http://127.0.0.1:8004/"; exit 0; fi
exec "$REPO/run/connector-site.sh" AzureBlob 8004
