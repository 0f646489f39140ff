#!/usr/bin/env bash
# Builds GenerateLogs and its tests, then runs the tests under Mono on an Xvfb display.
# Installs Debian's Mono and Xvfb packages first when they are missing.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || [ ! -e /usr/lib/mono/4.5/System.Windows.Forms.dll ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel libmono-system-windows-forms4.0-cil xvfb xauth
fi
dotnet build tests
MONO_IOMAP=all LD_PRELOAD="$PWD/src/bin/Debug/net48/libkernel32.so" xvfb-run -a dotnet test tests --no-build
