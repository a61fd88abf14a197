#!/usr/bin/env bash
# Builds every project and runs all tests (see README), under xvfb-run when there is no display.
set -euo pipefail
cd "$(dirname "$0")"
source stubs/env.sh
dotnet build GardaTo.sln
if [ -n "${DISPLAY:-}" ]; then
  dotnet test GardaTo.sln --no-build
else
  xvfb-run -a dotnet test GardaTo.sln --no-build
fi
