#!/usr/bin/env bash
# Builds the program and runs the tests; the last line reads "N passed, N failed".
cd "$(dirname "$0")"
./db.sh || exit 1
dotnet build tests/Fast.Tests/Fast.Tests.csproj -nologo -v q || exit 1
# The sign-in stand-in (stubs/signin, 127.0.0.1:5104) for the tests with authentication on.
dotnet build stubs/signin/SignIn.csproj -nologo -v q >/dev/null || exit 1
signin=http://127.0.0.1:5104/.well-known/openid-configuration
if ! curl -sf $signin >/dev/null; then
  (cd stubs/signin && exec dotnet bin/Debug/net10.0/SignIn.dll --urls http://127.0.0.1:5104) >/dev/null 2>&1 &
  trap "kill $!" EXIT
  for i in $(seq 1 40); do curl -sf $signin >/dev/null && break; sleep 0.5; done
fi
dotnet test tests/Fast.Tests/Fast.Tests.csproj --no-build -nologo --logger "trx;LogFileName=results.trx" --results-directory tests/results 2>&1 | tee tests/results.log
status=${PIPESTATUS[0]}
passed=$(grep -oE 'Passed: +[0-9]+' tests/results.log | tail -1 | grep -oE '[0-9]+')
failed=$(grep -oE 'Failed: +[0-9]+' tests/results.log | tail -1 | grep -oE '[0-9]+')
echo "${passed:-0} passed, ${failed:-0} failed"
exit $status
