#!/usr/bin/env bash
# Starts PostgreSQL and the program on http://127.0.0.1:5000.
cd "$(dirname "$0")"
./db.sh || exit 1
exec dotnet run --project Fast.csproj
