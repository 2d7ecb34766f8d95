#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests under Xvfb with Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/QuickBooker.Tests -nologo -v quiet
export MONO_IOMAP=all
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -path '*/tools/net48/xunit.console.exe' | head -n 1)
xvfb-run -a mono "$runner" tests/QuickBooker.Tests/bin/Debug/net48/QuickBooker.Tests.dll -noappdomain -parallel none "$@"
