#!/usr/bin/env bash
# Installs what is missing, builds, and starts the program with ARGS (none: the setup window; see README).
# Uses $DISPLAY when set, else a screen of its own (Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
stubs/setup
source stubs/env
dotnet build src -nologo -v q
exe=src/bin/Debug/net48/CaiMayIn.exe
if [ -n "${DISPLAY:-}" ]; then
  exec mono "$exe" "$@"
else
  exec xvfb-run -a -s "-screen 0 1366x900x24" mono "$exe" "$@"
fi
