#!/usr/bin/env bash
# Installs what is missing, builds, starts the stand-in servers and then the program with ARGS (none: the setup
# window; see README). Uses $DISPLAY when set, else a screen of its own (Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
stubs/setup
source stubs/env
dotnet build src -nologo -v q
servers_up
exe=src/bin/Debug/net48/CaiMayIn.exe
if [ -n "${DISPLAY:-}" ]; then
  in_pc mono "$exe" "$@"
else
  in_pc xvfb-run -a -s "-screen 0 1366x900x24" mono "$exe" "$@"
fi
