#!/usr/bin/env bash
# Installs what is missing, builds, starts the stand-in servers and then the program with ARGS (none: the setup
# window; see README). Uses $DISPLAY when set, else a screen of its own (Xvfb); with --tray also trayer.
set -euo pipefail
cd "$(dirname "$0")"
stubs/setup
source stubs/env
dotnet build src -nologo -v q
servers_up
exe=src/bin/Debug/net48/CaiMayIn.exe
if [ -z "${DISPLAY:-}" ]; then
  Xvfb -displayfd 3 -screen 0 1366x900x24 3>run/display 2>/dev/null &
  for _ in $(seq 50); do [ -s run/display ] && break; sleep 0.1; done
  export DISPLAY=":$(cat run/display)"
fi
# Xvfb has no notification area: trayer gives the tray icon one.
if [ "${1:-}" = "--tray" ]; then trayer --edge top --align right --widthtype request --height 32 --SetDockType true & fi
in_pc mono "$exe" "$@"
# An update restarts the program and watching starts the tray: the stand-ins stay up while any copy runs.
while pgrep -f '^[^ ]*mono[^ ]* [^ ]*CaiMayIn\.exe' >/dev/null; do sleep 2; done
