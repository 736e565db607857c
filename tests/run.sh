#!/usr/bin/env bash
# The test command: builds the whole solution, then runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build BrasaVik.sln -nologo -v q -clp:NoSummary
set +e
dotnet test tests/BrasaVik.Tests --no-build -nologo 2>&1 | tee /tmp/brasavik-test.log
rc=${PIPESTATUS[0]}
set -e
line=$(grep -aE "Failed: +[0-9]+, Passed: +[0-9]+" /tmp/brasavik-test.log | tail -1)
passed=$(echo "$line" | sed -E 's/.*Passed: +([0-9]+).*/\1/'); failed=$(echo "$line" | sed -E 's/.*Failed: +([0-9]+).*/\1/')
echo "tests: ${passed:-0} passed, ${failed:-0} failed"
exit $rc
