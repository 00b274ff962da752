#!/usr/bin/env bash
# Starts PostgreSQL, the stand-ins and the program on http://127.0.0.1:5000.
cd "$(dirname "$0")"
./db.sh || exit 1
# The Gotenberg stand-in that GotenbergSharpClient:ServiceUrl points at.
python3 stubs/gotenberg/server.py 5102 &
gotenberg=$!
# The DataMine stand-in on 127.0.0.1:5103, serving the settlement files in stubs/datamine/data.
dotnet build stubs/datamine/DataMine.csproj -nologo -v q || exit 1
dotnet stubs/datamine/bin/Debug/net10.0/DataMine.dll --DataFolder "$PWD/stubs/datamine/data" &
datamine=$!
# The Graph stand-in, which SharePoint storage uses when UseLocalFiles is false.
if grep -q '"UseLocalFiles": *false' appsettings.json; then
  dotnet run --project stubs/graph -- --urls http://127.0.0.1:5101 --Root stubs/graph/bin/drive &
  graph=$!
fi
trap 'kill $gotenberg $datamine $graph 2>/dev/null' EXIT
dotnet run --project Fast.csproj
