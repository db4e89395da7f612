#!/bin/bash
# Sets up PowerShell 7.6.10 (the dotnet tool) and the cmdlet module (003) as an install lays it out, in
# site/run/PowerShell (safe to repeat; build 003 first):
#   pwsh/pwsh                                              PowerShell
#   Install/Modules/RallaRen.ConnectivityEngine.PowerShell/  the module (003's build output)
#   Install/Admin Site/web.config, Install/Modules/Logging.config  003/Install's settings and logging
# The module finds its install folder three levels above its assembly (no registry off Windows) and
# joins the two files' names with backslashes, so each also gets a link under that literal name.
# PowerShell 7 runs on .NET, not .NET Framework: log4net's net45 build (remoting call context) fails
# there, so the module gets the same package's netstandard2.0 build, as SqlClient gets its managed one.
set -e
REPO="$(cd "$(dirname "$0")/.." && pwd)"
DIR="$REPO/site/run/PowerShell"
BUILD="$REPO/003_RallaRenConnectivityEnginePowerS/bin/Debug/net48"
[ -f "$BUILD/RallaRen.ConnectivityEngine.PowerShell.dll" ] || { echo "build 003 first" >&2; exit 1; }
[ -x "$DIR/pwsh/pwsh" ] || dotnet tool install --tool-path "$DIR/pwsh" PowerShell --version 7.6.10 >/dev/null
INSTALL="$DIR/Install"
MODULE="$INSTALL/Modules/RallaRen.ConnectivityEngine.PowerShell"
mkdir -p "$MODULE" "$INSTALL/Admin Site"
cp -a "$BUILD/." "$MODULE/"
PACKAGES="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: *//')"
cp "${PACKAGES%/}/log4net/2.0.12/lib/netstandard2.0/log4net.dll" "$MODULE/"
cp "$REPO/003_RallaRenConnectivityEnginePowerS/Install/Admin Site/web.config" "$INSTALL/Admin Site/"
cp "$REPO/003_RallaRenConnectivityEnginePowerS/Install/Modules/Logging.config" "$INSTALL/Modules/"
ln -sfn "Admin Site/web.config" "$INSTALL/Admin Site\\web.config"
ln -sfn "Modules/Logging.config" "$INSTALL/Modules\\Logging.config"
