#!/usr/bin/env bash
# Builds the program, the Windows stand-in library and the tests, then runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/winhost/build.sh
dotnet build tests -v q -nologo
runner=$(find "$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')" \
    -path '*/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe' | head -n 1)
home=$(mktemp -d)
mkfifo "$home/input"
mkdir "$home/www"
# The update server's stand-in, for the update tests' manifests.
python3 -m http.server --bind 127.0.0.1 38517 --directory "$home/www" >/dev/null 2>&1 &
trap 'kill $!; rm -rf "$home"' EXIT
HOME=$home XDG_CONFIG_HOME=$home/.config LD_LIBRARY_PATH=$PWD/stubs/winhost/lib WINHOST_INPUT=$home/input \
    xvfb-run -a mono "$runner" tests/bin/Debug/net48/LowVisionZoom.Tests.dll -noappdomain -parallel none
