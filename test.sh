#!/usr/bin/env bash
# Builds the solution and runs the tests; they start the stand-ins they need themselves.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet test Avatax.sln
