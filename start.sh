#!/usr/bin/env bash
# Starts PostgreSQL, the stand-ins (sign-in when authentication is on) and the program on http://127.0.0.1:5000.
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
dotnet stubs/datamine/bin/Debug/net10.0/DataMine.dll --DataFolder "$PWD/stubs/datamine/data" --urls http://127.0.0.1:5103 &
pids+=($!)
# With authentication on (appsettings.json or the IsAuthenticationEnabled variable), the sign-in
# stand-in (stubs/signin) answers on 127.0.0.1:5104 in place of Entra ID.
if [ "${IsAuthenticationEnabled:-$(grep -oP '"IsAuthenticationEnabled": *\K\w+' appsettings.json)}" = true ]; then
  dotnet build stubs/signin/SignIn.csproj -nologo -v q || exit 1
  (cd stubs/signin && exec dotnet bin/Debug/net10.0/SignIn.dll --urls http://127.0.0.1:5104) &
  pids+=($!)
fi
dotnet run --project Fast.csproj
