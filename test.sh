#!/usr/bin/env bash
# Builds every part and runs the tests under Mono, with a virtual display for the drawing code.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
xvfb-run -a dotnet test tests/Prilalor.Tests/Prilalor.Tests.csproj --logger "console;verbosity=normal" "$@"
