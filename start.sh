#!/usr/bin/env bash
# Starts PostgreSQL, the sign-in stand-in when authentication is on, and the program on http://127.0.0.1:5000.
cd "$(dirname "$0")"
./db.sh || exit 1
# With authentication on (appsettings.json or the IsAuthenticationEnabled variable), the sign-in
# stand-in (stubs/signin) answers on 127.0.0.1:5104 in place of Entra ID.
if [ "${IsAuthenticationEnabled:-$(grep -oP '"IsAuthenticationEnabled": *\K\w+' appsettings.json)}" = true ]; then
  (cd stubs/signin && exec dotnet run -- --urls http://127.0.0.1:5104) &
fi
exec dotnet run --project Fast.csproj
