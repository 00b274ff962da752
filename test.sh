#!/usr/bin/env bash
# Builds the program and runs the tests; the last line reads "N passed, N failed".
cd "$(dirname "$0")"
./db.sh || exit 1
dotnet build tests/Fast.Tests/Fast.Tests.csproj -nologo -v q || exit 1
# The Gotenberg stand-in (PDF conversion and merging) runs for the tests only.
python3 stubs/gotenberg/server.py 5102 >tests/gotenberg.log 2>&1 &
gotenberg=$!
dotnet test tests/Fast.Tests/Fast.Tests.csproj --no-build -nologo --logger "trx;LogFileName=results.trx" --results-directory tests/results 2>&1 | tee tests/results.log
status=${PIPESTATUS[0]}
kill $gotenberg
passed=$(grep -oE 'Passed: +[0-9]+' tests/results.log | tail -1 | grep -oE '[0-9]+')
failed=$(grep -oE 'Failed: +[0-9]+' tests/results.log | tail -1 | grep -oE '[0-9]+')
echo "${passed:-0} passed, ${failed:-0} failed"
exit $status
