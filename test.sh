#!/usr/bin/env bash
# Builds the program and runs the tests; the last line reads "N passed, N failed".
cd "$(dirname "$0")"
./db.sh || exit 1
dotnet build tests/Fast.Tests/Fast.Tests.csproj -nologo -v q || exit 1
dotnet build stubs/graph/Graph.csproj -nologo -v q || exit 1
dotnet build stubs/datamine/DataMine.csproj -nologo -v q || exit 1
dotnet build stubs/signin/SignIn.csproj -nologo -v q || exit 1
mkdir -p tests/results/datamine
pids=()
graph_root=$(mktemp -d)
trap 'kill ${pids[@]} 2>/dev/null; rm -rf "$graph_root" "$graph_root.log"' EXIT
# The sign-in stand-in (stubs/signin) on 127.0.0.1:5104 for the tests with authentication on, unless one runs there.
if ! (exec 3<>/dev/tcp/127.0.0.1/5104) 2>/dev/null; then
  (cd stubs/signin && exec dotnet bin/Debug/net10.0/SignIn.dll --urls http://127.0.0.1:5104) >tests/results/signin.log 2>&1 &
  pids+=($!)
  for i in $(seq 1 100); do (exec 3<>/dev/tcp/127.0.0.1/5104) 2>/dev/null && break; sleep 0.1; done
fi
# The Gotenberg stand-in (PDF conversion and merging) runs for the tests only.
python3 stubs/gotenberg/server.py 5102 >tests/gotenberg.log 2>&1 &
pids+=($!)
# The Graph stand-in (stubs/graph) on a fresh drive folder, on 127.0.0.1:5101 or, if another run
# holds that port, the next free one (the settings are overridden through the environment).
graph_port=5101
while (exec 3<>/dev/tcp/127.0.0.1/$graph_port) 2>/dev/null; do graph_port=$((graph_port + 1)); done
dotnet stubs/graph/bin/Debug/net10.0/Graph.dll --Root "$graph_root" --urls "http://127.0.0.1:$graph_port" >"$graph_root.log" 2>&1 &
pids+=($!)
export FileService__SharePoint__GraphBaseUrl="http://127.0.0.1:$graph_port/v1.0"
export FileService__SharePoint__TokenUrl="http://127.0.0.1:$graph_port/{0}/oauth2/v2.0/token"
# The DataMine stand-in on 127.0.0.1:5103 (or the next free port), serving the files the tests
# write to tests/results/datamine.
datamine_port=$(( graph_port >= 5103 ? graph_port + 1 : 5103 ))
while (exec 3<>/dev/tcp/127.0.0.1/$datamine_port) 2>/dev/null; do datamine_port=$((datamine_port + 1)); done
dotnet stubs/datamine/bin/Debug/net10.0/DataMine.dll --DataFolder "$PWD/tests/results/datamine" --urls "http://127.0.0.1:$datamine_port" >tests/results/datamine.log 2>&1 &
pids+=($!)
export DataMine__ListUrl="http://127.0.0.1:$datamine_port/api/list_entitlements_files"
export DataMine__DownloadUrl="http://127.0.0.1:$datamine_port/cme/api/v2/download"
for port in $graph_port $datamine_port; do
  for i in $(seq 1 100); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
done
dotnet test tests/Fast.Tests/Fast.Tests.csproj --no-build -nologo --logger "trx;LogFileName=results.trx" --results-directory tests/results 2>&1 | tee tests/results.log
status=${PIPESTATUS[0]}
passed=$(grep -oE 'Passed: +[0-9]+' tests/results.log | tail -1 | grep -oE '[0-9]+')
failed=$(grep -oE 'Failed: +[0-9]+' tests/results.log | tail -1 | grep -oE '[0-9]+')
echo "${passed:-0} passed, ${failed:-0} failed"
exit $status
