#!/usr/bin/env bash
# Builds the Windows stand-in into stubs/winhost/lib under the names Mono looks up.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p lib
gcc -shared -fPIC -O2 -Wall -o lib/libwinhost.so winhost.c -lpthread
for name in user32 Magnification dwmapi; do ln -sf libwinhost.so "lib/lib$name.so"; done
