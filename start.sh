#!/usr/bin/env bash
# Starts PostgreSQL, the Gotenberg stand-in and the program on http://127.0.0.1:5000.
cd "$(dirname "$0")"
./db.sh || exit 1
# The Gotenberg stand-in that GotenbergSharpClient:ServiceUrl points at.
python3 stubs/gotenberg/server.py 5102 &
# The Graph stand-in, which SharePoint storage uses when UseLocalFiles is false.
if grep -q '"UseLocalFiles": *false' appsettings.json; then
  dotnet run --project stubs/graph -- --urls http://127.0.0.1:5101 --Root stubs/graph/bin/drive &
fi
exec dotnet run --project Fast.csproj
