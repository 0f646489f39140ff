#!/usr/bin/env bash
# Builds GenerateLogs and its tests, then runs the tests under Mono on an Xvfb display.
# Installs Debian's Mono and Xvfb packages first when they are missing.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v Xvfb >/dev/null || [ ! -e /usr/lib/mono/4.5/System.Windows.Forms.dll ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel libmono-system-windows-forms4.0-cil xvfb
fi
dotnet build tests
# Xvfb picks a free display itself and writes its number once it takes connections; when it
# fails to start, its own messages are shown (xvfb-run -a would run the tests without a display).
xvfb_log=$(mktemp)
coproc XVFB { exec Xvfb -displayfd 1 -nolisten tcp 2>"$xvfb_log"; }
trap 'kill "${XVFB_PID:-}" 2>/dev/null || true; rm -f "$xvfb_log"' EXIT
if ! read -r display <&"${XVFB[0]}"; then
    cat "$xvfb_log" >&2
    exit 1
fi
DISPLAY=":$display" MONO_IOMAP=all LD_PRELOAD="$PWD/src/bin/Debug/net48/libkernel32.so" dotnet test tests --no-build
