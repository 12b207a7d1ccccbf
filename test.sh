#!/usr/bin/env bash
# Installs what is missing, builds everything and runs all tests.
# Usage: bash test.sh   (as root, or with sudo rights for the apt step)
set -euo pipefail
cd "$(dirname "$0")"
need=()
for package in mono-complete xvfb ca-certificates-mono openssl python3; do
  dpkg -s "$package" >/dev/null 2>&1 || need+=("$package")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

dotnet build BrideRen.slnx -nologo -v q -clp:ErrorsOnly

# WinForms needs a display; settings go to a throw-away profile.
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :97 -screen 0 1280x900x24 >/dev/null 2>&1 &
  xvfb=$!
  trap 'kill $xvfb 2>/dev/null || true' EXIT
  export DISPLAY=:97
  sleep 1
fi
profile=$(mktemp -d)
# The outside services' stand-in (certificate, /etc/hosts names, server); records go to $SERVICES_DIR.
export SERVICES_DIR=/tmp/kf-services
rm -rf "$SERVICES_DIR/records"
bash stubs/services/start
trap 'kill $(cat "$SERVICES_DIR/pid") 2>/dev/null || true; kill ${xvfb:-} 2>/dev/null || true' EXIT
# A time zone off UTC, so that a log's UTC time read as local time would show.
export XDG_CONFIG_HOME=$profile XDG_DATA_HOME=$profile MONO_IOMAP=all LANG=en_US.UTF-8 TZ=America/New_York

packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
runner="${packages%/}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
set +e
mono "$runner" tests/BrideRen.Tests/bin/Debug/net48/BrideRen.Tests.dll -noshadow -parallel none -verbose 2>&1 \
  | grep -v '^SendMessage (' | tee "$profile/mono-tests.log"
status=${PIPESTATUS[0]}
set -e

# The WebSocket job runs on .NET 10 (Mono's HttpListener has no server WebSockets).
set +e
dotnet test tests/BrideRen.Websocket.Tests -nologo -v q 2>&1 | tee "$profile/net10-tests.log"
status10=${PIPESTATUS[0]}
set -e

summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*' "$profile/mono-tests.log" | tail -1)
total=$(sed 's/Total: \([0-9]*\).*/\1/' <<<"$summary")
failed=$(( $(sed 's/.*Errors: \([0-9]*\), Failed: \([0-9]*\)/\1 + \2/' <<<"$summary") ))
passed10=$(grep -o 'Passed: *[0-9]*' "$profile/net10-tests.log" | grep -o '[0-9]*' | tail -1)
failed10=$(grep -o 'Failed: *[0-9]*' "$profile/net10-tests.log" | grep -o '[0-9]*' | tail -1)
echo "$((total - failed + ${passed10:-0})) passed, $((failed + ${failed10:-0})) failed"
[ "$status" -eq 0 ] && [ "$status10" -eq 0 ]
