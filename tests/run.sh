#!/usr/bin/env bash
# Builds the program and its tests, starts the stand-ins that the tests use (the lesson site and
# ad service, and the mail server), then runs the tests under Xvfb with Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/QuickBooker.Tests -nologo -v quiet
dotnet build stubs/page -nologo -v quiet
export MONO_IOMAP=all

work=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null || true; rm -rf "$work"' EXIT
export QB_SITE_DATA="$work/site-data.json" QB_SMTP_LOG="$work/smtp.log"
export QB_SITE_PORT=${QB_SITE_PORT:-18080} QB_SMTP_PORT=${QB_SMTP_PORT:-12525}
cp stubs/site-data.json "$QB_SITE_DATA"
/usr/bin/python3 stubs/site.py --port "$QB_SITE_PORT" --data "$QB_SITE_DATA" > "$work/site.log" 2>&1 &
site=$!
/usr/bin/python3 -u stubs/smtp.py --port "$QB_SMTP_PORT" --user booker --password secret > "$QB_SMTP_LOG" 2>&1 &
smtp=$!
export http_proxy="http://127.0.0.1:$QB_SITE_PORT"
for port in "$QB_SITE_PORT" "$QB_SMTP_PORT"; do
  timeout 20 bash -c "until echo > /dev/tcp/127.0.0.1/$port; do sleep 0.2; done" 2>/dev/null
done
# A stand-in that could not take its port has ended: stop rather than test against another server.
kill -0 "$site" "$smtp"

runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -path '*/tools/net48/xunit.console.exe' | head -n 1)
xvfb-run -a mono "$runner" tests/QuickBooker.Tests/bin/Debug/net48/QuickBooker.Tests.dll -noappdomain -parallel none "$@"
