#!/bin/bash
# Starts one built connector site (site/<Name>: pages, Web.config, bin/) under Debian's
# mono-fastcgi-server4 behind its own nginx on 127.0.0.1:<port>, and waits until the
# page <path> (default DataConnector.asmx) answers. Usage: run/connector-site.sh <Name> <port> [<path>]
set -e
NAME=$1; PORT=$2; PROBE=${3:-DataConnector.asmx}; FCGI=$((PORT + 1000))
REPO="$(cd "$(dirname "$0")/.." && pwd)"
SITE="$REPO/site/$NAME"; RUN="$REPO/site/run/$NAME"
[ -f "$SITE/bin/$(ls "$SITE/bin" | grep -m1 '^RallaRen\.')" ] || { echo "site/$NAME is not built" >&2; exit 1; }
mkdir -p "$RUN/tmp"
cat > "$RUN/nginx.conf" <<CONF
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { worker_connections 64; }
http {
  access_log off;
  client_body_temp_path $RUN/tmp; fastcgi_temp_path $RUN/tmp; proxy_temp_path $RUN/tmp;
  uwsgi_temp_path $RUN/tmp; scgi_temp_path $RUN/tmp;
  client_max_body_size 100m;
  server {
    listen 127.0.0.1:$PORT;
    root $SITE;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_read_timeout 300s;
      fastcgi_pass 127.0.0.1:$FCGI;
    }
  }
}
CONF
# The site folder is the server's working directory (the script connector's compiler resolves
# its ScriptLibraries setting against it). MONO_PATH lets the server's own domain load the site's
# assemblies when a call's logical context (log4net properties) comes back across domains.
cd "$SITE"
MONO_PATH="$SITE/bin" nohup fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:$FCGI > "$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
nginx -c "$RUN/nginx.conf" -p "$RUN"
for i in $(seq 1 120); do
  if curl -sf -o /dev/null "http://127.0.0.1:$PORT/$PROBE"; then echo "$NAME up on http://127.0.0.1:$PORT/"; exit 0; fi
  sleep 1
done
echo "$NAME did not answer; see $RUN" >&2; exit 1
