#!/usr/bin/env bash
# Starts the Fahrer-App here under Mono together with its stand-ins, and ends them when the app closes:
# user32 (stubs/user32, built as libuser32.so beside the exe), the Python adapters (stubs/adapter, copied
# beside the exe), the dashboard (stubs/dashboard, on 127.0.0.1:<port> with its seed) and the game (stubs/game,
# a process named eurotrucks2 with one window). Uses $DISPLAY when it is set, else starts its own Xvfb.
# Usage: stubs/start.sh [port]   (default 8765)
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
port=${1:-8765}
exe=$root/src/bin/Debug/net48
tmp=$(mktemp -d)
started=()
cleanup() { for pid in "${started[@]}"; do kill "$pid" 2>/dev/null || true; done; rm -rf "$tmp"; }
trap cleanup EXIT
trap 'exit 130' INT TERM

echo "Baue die Fahrer-App …"
dotnet build "$root/src" -nologo > "$tmp/build.log" || { cat "$tmp/build.log"; exit 1; }
gcc -shared -fPIC -o "$exe/libuser32.so" "$root/stubs/user32/user32.c" -lX11
gcc -o "$tmp/eurotrucks2" "$root/stubs/game/game.c" -lX11
cp "$root"/stubs/adapter/*.py "$exe/"

if [ -z "${DISPLAY:-}" ]; then
    display=99
    while [ -e "/tmp/.X11-unix/X$display" ]; do display=$((display + 1)); done
    Xvfb ":$display" -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 & started+=($!)
    while [ ! -e "/tmp/.X11-unix/X$display" ]; do sleep 0.1; done
    export DISPLAY=:$display
    echo "Xvfb auf $DISPLAY gestartet (Bildschirmfoto: DISPLAY=$DISPLAY import -window root shot.png)"
fi

dashboard=$root/stubs/dashboard
python3 "$dashboard/dashboard.py" "$port" "$dashboard/seed.json" & started+=($!)
token=$(python3 -c 'import json, sys; print(json.load(open(sys.argv[1]))["token"])' "$dashboard/seed.json")
echo "Dashboard: http://127.0.0.1:$port   Fahrer-Token: $token"
echo "(In der Fahrer-App: Einstellungen → Adresse und Token → Verbinden)"

"$tmp/eurotrucks2" & started+=($!)
echo "Spiel-Stand-in eurotrucks2 läuft (pid $!)."

export CALLAREL_PYTHON=python3
cd "$exe"
# In the background, so a TERM to this script runs the cleanup at once.
mono FahrerApp.exe & started+=($!)
wait $!
