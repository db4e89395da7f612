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
# A web-service connection's DiscoveryInfo (034) needs System.Web's TextBoxMode and System.Web.Services'
# WebService, which .NET lacks. The module gets Mono's System.Web.Services; .NET's own System.Web.dll
# (HttpUtility only) is a platform assembly, bound ahead of any module's, so the stand-in stubs/System.Web
# (build it first) goes into PowerShell's folder and deps.json, where the host takes it for its higher
# file version.
cp "$(dirname "$(dirname "$(command -v mono)")")/lib/mono/4.5/System.Web.Services.dll" "$MODULE/"
APP="$DIR/pwsh/.store/powershell/7.6.10/powershell/7.6.10/tools/net10.0/any/unix"
cp "$REPO/stubs/System.Web/bin/Debug/net10.0/System.Web.dll" "$APP/"
python3 - "$APP/pwsh.deps.json" <<'PY'
import json, sys
deps = json.load(open(sys.argv[1]))
next(iter(deps["targets"].values()))["System.Web/4.0.0.0"] = {"runtime": {"System.Web.dll": {"assemblyVersion": "4.0.0.0", "fileVersion": "99.0.0.0"}}}
deps["libraries"]["System.Web/4.0.0.0"] = {"type": "project", "serviceable": False, "sha512": ""}
json.dump(deps, open(sys.argv[1], "w"), indent=2)
PY
# No registry off Windows: the target plug-ins are looked for two levels above PowerShell's own folder.
ln -sfn "$REPO/site/Plugins" "$(dirname "$APP")/Plugins"
cp "$REPO/003_RallaRenConnectivityEnginePowerS/Install/Admin Site/web.config" "$INSTALL/Admin Site/"
cp "$REPO/003_RallaRenConnectivityEnginePowerS/Install/Modules/Logging.config" "$INSTALL/Modules/"
ln -sfn "Admin Site/web.config" "$INSTALL/Admin Site\\web.config"
ln -sfn "Modules/Logging.config" "$INSTALL/Modules\\Logging.config"
