#!/usr/bin/env bash
# Builds the library, the SQL Server stand-in and the tests, starts the stand-in on 127.0.0.1:1433,
# runs the tests under Xvfb (the password dialog needs a display) and stops the stand-in again.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build stubs/SqlServer -nologo -v q
dotnet build tests -nologo -v q
log=$(mktemp)
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 1433 src/DataSetDocuments.sql > "$log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null; rm -f "$log"' EXIT
for i in $(seq 100); do grep -q listening "$log" && break; sleep 0.2; done
cat "$log"
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
status=0
xvfb-run -a mono "$runner" tests/bin/Debug/net48/RenneMex.Tests.dll | tee "$log.out" || status=$?
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\).*/\1 \2 \3/p' "$log.out" | tail -1 |
    { read -r total errors failed; echo "$((total - failed)) passed, $((failed + errors)) failed"; }
rm -f "$log.out"
exit $status
