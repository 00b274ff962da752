#!/usr/bin/env bash
# Starts PostgreSQL, the stand-ins and the program on http://127.0.0.1:5000.
cd "$(dirname "$0")"
./db.sh || exit 1
# The DataMine stand-in on 127.0.0.1:5103, serving the settlement files in stubs/datamine/data.
dotnet build stubs/datamine/DataMine.csproj -nologo -v q || exit 1
dotnet stubs/datamine/bin/Debug/net10.0/DataMine.dll --DataFolder "$PWD/stubs/datamine/data" &
datamine=$!
trap 'kill $datamine 2>/dev/null' EXIT
dotnet run --project Fast.csproj
