#!/bin/bash
# Gives Mono a VB compiler (as root, once per machine; safe to repeat): restores Roslyn's vbc.exe
# (NuGet Microsoft.Net.Compilers.Toolset, via stubs/vbnc/vbnc.csproj) and installs the vbnc stand-in
# (stubs/vbnc/vbnc) where Mono's VBCodeProvider runs it, <mono prefix>/bin/vbnc (/usr/bin/vbnc).
# Mono's C# compiler (CodeDom runs mcs) finds a reference given by bare name only in the working directory,
# -lib folders and Mono's 4.5 folder, not in its Facades: the script directory's System.Data.Common.dll (021)
# gets a link there, for every program on this machine that compiles one (sites, scheduler Host, tests).
set -e
REPO="$(cd "$(dirname "$0")/.." && pwd)"
dotnet restore "$REPO/stubs/vbnc/vbnc.csproj" -v q
PACKAGES="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: *//')"
VBC="${PACKAGES%/}/microsoft.net.compilers.toolset/4.0.1/tasks/net472/vbc.exe"
[ -f "$VBC" ] || { echo "vbc.exe not found at $VBC" >&2; exit 1; }
DEST="$(dirname "$(dirname "$(command -v mono)")")/bin/vbnc"
TMP="$(mktemp)"
sed "s|@VBC@|$VBC|" "$REPO/stubs/vbnc/vbnc" > "$TMP"
cmp -s "$TMP" "$DEST" || install -m 755 "$TMP" "$DEST"
rm -f "$TMP"
ln -sf Facades/System.Data.Common.dll "$(dirname "$(dirname "$(command -v mono)")")/lib/mono/4.5/"
