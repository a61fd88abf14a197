#!/usr/bin/env bash
# Builds every project and runs all tests (see README).
set -euo pipefail
cd "$(dirname "$0")"
source stubs/env.sh
dotnet build GardaTo.sln
dotnet test GardaTo.sln --no-build
