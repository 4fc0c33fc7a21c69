#!/bin/sh
# Starts the panel here: builds it, lays the stand-ins in stubs/ over the build output (the bundle
# root), appends stubs/ to PATH for cmd.exe and runs ControlPanel.exe under Mono.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
out="$stubs/../src/bin/Debug/net48"
dotnet build "$stubs/../src" >/dev/null
cp -r "$stubs/bin" "$out/"
cd "$out"
export PATH="$PATH:$stubs"
if [ -z "$DISPLAY" ]; then exec xvfb-run -a mono ControlPanel.exe; fi
exec mono ControlPanel.exe
