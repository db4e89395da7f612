#!/bin/bash
# One-time machine setup for the connector sites (run as root, after the packages are installed):
# a TLS certificate for the local stand-ins (azurite, login, management and Graph stubs) trusted by
# Mono, the connector's client certificate in Mono's LocalMachine Root store (the store
# RallaRen.Connectors.AzureBlob.Util.GetCertificate reads), the storage host name that the
# management stub hands out for the blob endpoint, the registry key MSAL reads, and the install folder's
# registry value, by which every program finds the target plug-ins (site/Plugins, laid out by the build).
set -e
REPO="$(cd "$(dirname "$0")/.." && pwd)"
STATE=/var/lib/rallaren-connectors  # per machine: its certificates are trusted machine-wide
BLOB_HOST=devstoreaccount1.blob.localhost
CLIENT_CN="CN=RallaRen Azure Blob Connector"
mkdir -p "$STATE"
cd "$STATE"
grep -q " $BLOB_HOST\$" /etc/hosts || echo "127.0.0.1 $BLOB_HOST" >> /etc/hosts
if [ ! -f tls.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout tls-key.pem -out tls.pem -days 3650 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:localhost,DNS:$BLOB_HOST" 2>/dev/null
  cert-sync --user tls.pem >/dev/null
fi
if [ ! -f client.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout client-key.pem -out client.pem -days 3650 -subj "/$CLIENT_CN" 2>/dev/null
  openssl pkcs12 -export -legacy -inkey client-key.pem -in client.pem -out client.pfx -passout pass:setup
  certmgr -add -c -m -p setup Trust client.pfx >/dev/null
fi
# MSAL (under Azure.Identity) reads the Windows product name from the registry; Mono's registry
# (/etc/mono/registry) has no such key until it is made.
csharp -e 'Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion").SetValue("ProductName", "Debian GNU/Linux (Mono)");'
csharp -e 'Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Rennetec RallaRen\Connectivity Hub").SetValue("Install", "'"$REPO/site"'");'
echo "connectors setup done: $STATE"
