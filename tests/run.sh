#!/bin/bash
# Builds the host and its tests, then runs them under Mono and Xvfb with an empty home (Mono keeps
# the registry there). Mono ends the runner with an error after the summary when it finalizes the
# password buffers at shutdown, so the summary decides the result.
set -o pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Security.Tests -nologo -v q || exit 1
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
home=$(mktemp -d)
# The stand-in bus and the softhsm2 tokens that stand in for JaCarta devices (stubs/jacarta).
mkdir "$home/tokens"
echo "directories.tokendir = $home/tokens" > "$home/softhsm2.conf"
export SOFTHSM2_CONF=$home/softhsm2.conf GARDELIX_USB_BUS=$home/usb-bus.txt
export LD_LIBRARY_PATH=$PWD/tests/Security.Tests/bin/Debug/net48/pkcs11
run() {
    HOME=$home MONO_IOMAP=all xvfb-run -a mono "$runner" tests/Security.Tests/bin/Debug/net48/Security.Tests.dll \
        -noshadow -noappdomain "$@" 2>&1 | tee "$home/run.log"
}
run "$@"
# Now and then Xvfb is not ready when the runner starts: then the run is made once more.
grep -q 'Could not open display' "$home/run.log" && run "$@"
summary=$(grep -E 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+' "$home/run.log" | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<< "$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<< "$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<< "$summary")
[ -n "$summary" ] || { echo "0 passed, 1 failed"; exit 1; }
echo "$((total - failed - errors)) passed, $((failed + errors)) failed"
[ "$total" -gt 0 ] && [ "$failed" -eq 0 ] && [ "$errors" -eq 0 ]
