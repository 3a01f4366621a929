#!/usr/bin/env bash
# Runs Osmanlıca Klavye's command-line modes (--cli, --machine, --background) on Linux with Wine
# standing in for Windows:
#   ./run-wine.sh --cli status --out r.txt
# Installs wine, wine64 and the mingw compiler when missing, publishes src for win-x64
# (self-contained) into the Program Files folder of a Wine prefix of its own (WINEPREFIX, default
# bin/wine, a new one is made on first use), builds the input.dll stand-in (stubs/input) beside the
# exe and runs the exe with the given arguments. The exe's exit code is this script's.
set -euo pipefail
repo=$(cd "$(dirname "$0")" && pwd)
export WINEPREFIX=${WINEPREFIX:-$repo/bin/wine}
export WINEDEBUG=${WINEDEBUG:--all}

if ! command -v wine >/dev/null || ! command -v wine64 >/dev/null || ! command -v x86_64-w64-mingw32-gcc >/dev/null; then
    sudo=$([ "$(id -u)" = 0 ] || echo sudo)
    $sudo apt-get update -qq
    DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq wine wine64 gcc-mingw-w64-x86-64 >/dev/null
fi

if [ ! -d "$WINEPREFIX/drive_c" ]; then mkdir -p "$WINEPREFIX" && wineboot --init 2>/dev/null; fi
app="$WINEPREFIX/drive_c/Program Files/Osmanlıca Klavye"
exe="$app/OsmanlicaKlavye.exe"

# Publishes again only when a file under src is newer than the published exe.
if [ ! -f "$exe" ] || [ -n "$(find "$repo/src" -path '*/bin' -prune -o -path '*/obj' -prune -o -type f -newer "$exe" -print -quit)" ]; then
    dotnet publish "$repo/src" -c Release -r win-x64 --self-contained -o "$app" -v quiet -nologo -clp:ErrorsOnly >&2
    touch "$exe"
fi
x86_64-w64-mingw32-gcc -shared -O2 -o "$app/input.dll" "$repo/stubs/input/input.c" -ladvapi32

# The prefix's wineserver is waited for, so registry writes are on disk when this returns.
status=0
wine "$exe" "$@" || status=$?
wineserver -w
exit $status
