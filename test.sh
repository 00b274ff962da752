#!/usr/bin/env bash
# Builds the program and runs the tests; the last line reads "N passed, N failed".
cd "$(dirname "$0")"
./db.sh || exit 1
dotnet build tests/Fast.Tests/Fast.Tests.csproj -nologo -v q || exit 1
# The DataMine stand-in on 127.0.0.1:5103, serving the files the tests write to tests/results/datamine.
dotnet build stubs/datamine/DataMine.csproj -nologo -v q || exit 1
mkdir -p tests/results/datamine
dotnet stubs/datamine/bin/Debug/net10.0/DataMine.dll --DataFolder "$PWD/tests/results/datamine" >tests/results/datamine.log 2>&1 &
datamine=$!
trap 'kill $datamine 2>/dev/null' EXIT
for i in $(seq 1 50); do (exec 3<>/dev/tcp/127.0.0.1/5103) 2>/dev/null && break; sleep 0.2; done
dotnet test tests/Fast.Tests/Fast.Tests.csproj --no-build -nologo --logger "trx;LogFileName=results.trx" --results-directory tests/results 2>&1 | tee tests/results.log
status=${PIPESTATUS[0]}
passed=$(grep -oE 'Passed: +[0-9]+' tests/results.log | tail -1 | grep -oE '[0-9]+')
failed=$(grep -oE 'Failed: +[0-9]+' tests/results.log | tail -1 | grep -oE '[0-9]+')
echo "${passed:-0} passed, ${failed:-0} failed"
exit $status
