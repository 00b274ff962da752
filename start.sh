#!/usr/bin/env bash
# Starts PostgreSQL, the stand-ins and the program on http://127.0.0.1:5000.
cd "$(dirname "$0")"
./db.sh || exit 1
pids=()
trap 'kill ${pids[@]} 2>/dev/null' EXIT
# The Gotenberg stand-in that GotenbergSharpClient:ServiceUrl points at.
python3 stubs/gotenberg/server.py 5102 &
pids+=($!)
# The Graph stand-in, which SharePoint storage uses when UseLocalFiles is false.
if grep -q '"UseLocalFiles": *false' appsettings.json; then
  dotnet run --project stubs/graph -- --urls http://127.0.0.1:5101 --Root stubs/graph/bin/drive &
  pids+=($!)
fi
# The DataMine stand-in on 127.0.0.1:5103, serving the settlement files in stubs/datamine/data.
dotnet build stubs/datamine/DataMine.csproj -nologo -v q || exit 1
dotnet stubs/datamine/bin/Debug/net10.0/DataMine.dll --DataFolder "$PWD/stubs/datamine/data" &
pids+=($!)
dotnet run --project Fast.csproj
