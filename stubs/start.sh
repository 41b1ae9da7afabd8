#!/usr/bin/env bash
# Starts the program with its stand-ins: the Windows host library and the update server.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
bash "$root/stubs/winhost/build.sh"
dotnet build "$root/src" -v q -nologo
port=${UPDATE_PORT:-8765}
python3 -m http.server --bind 127.0.0.1 "$port" --directory "$root/stubs/update" >/dev/null 2>&1 &
server=$!
input=$(mktemp -u /tmp/lowvisionzoom-input.XXXXXX)
mkfifo "$input"
trap 'kill $server 2>/dev/null; rm -f "$input"' EXIT
echo "input FIFO: $input (e.g. echo 'key 0x11 down' > $input)"
LD_LIBRARY_PATH=$root/stubs/winhost/lib WINHOST_INPUT=$input \
LOWVISIONZOOM_UPDATE_URL=http://127.0.0.1:$port/latest.txt \
    mono "$root/src/bin/Debug/net48/LowVisionZoom.exe" "$@"
