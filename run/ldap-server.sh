#!/bin/bash
# Starts the Active Directory stand-in of stubs/Ldap (Debian's slapd, own instance) on
# ldap://127.0.0.1:3389/ for the Active Directory directory of 021: writes its configuration and
# data folder under site/run/Ldap, starts slapd once (pid file site/run/Ldap/slapd.pid), loads
# stubs/Ldap/data.ldif once and waits until it answers. Leaves the system's own slapd alone.
set -e
REPO="$(cd "$(dirname "$0")/.." && pwd)"
STUBS="$REPO/stubs/Ldap"; RUN="$REPO/site/run/Ldap"
URL=ldap://127.0.0.1:3389/; ROOT="DC=corp,DC=example,DC=com"; ADMIN="CN=admin,$ROOT"
mkdir -p "$RUN/data"
sed -e "s|@STUBS@|$STUBS|g" -e "s|@RUN@|$RUN|g" "$STUBS/slapd.conf" > "$RUN/slapd.conf"
if ! { [ -f "$RUN/slapd.pid" ] && kill -0 "$(cat "$RUN/slapd.pid")" 2>/dev/null; }; then
  /usr/sbin/slapd -h "$URL" -f "$RUN/slapd.conf" # goes to the background and writes slapd.pid
fi
for i in $(seq 1 30); do
  ldapsearch -x -H "$URL" -D "$ADMIN" -w admin-secret -s base -b "" >/dev/null 2>&1 && break; sleep 0.5
done
if ! ldapsearch -x -H "$URL" -D "$ADMIN" -w admin-secret -s base -b "$ROOT" >/dev/null 2>&1; then
  ldapmodify -a -x -H "$URL" -D "$ADMIN" -w admin-secret -f "$STUBS/data.ldif" >/dev/null
fi
echo "Ldap up on $URL"
