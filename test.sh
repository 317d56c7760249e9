#!/usr/bin/env bash
# Installs what is missing, builds, starts the stand-in servers and runs the tests under Xvfb; exits with the
# tests' code.
set -euo pipefail
cd "$(dirname "$0")"
stubs/setup
source stubs/env
dotnet build tests/CaiMayIn.Tests -nologo -v q
servers_up
in_pc xvfb-run -a dotnet test tests/CaiMayIn.Tests --no-build -nologo
