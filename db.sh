#!/usr/bin/env bash
# Starts the local PostgreSQL cluster if it is not running and makes sure the role that
# appsettings.json names exists (it may create databases: the start and the tests create theirs).
set -e
if ! pg_lsclusters -h | grep -q "^15 *main .*online"; then
  pg_ctlcluster 15 main start
fi
for i in $(seq 1 30); do
  su postgres -c "psql -qtAc 'select 1'" >/dev/null 2>&1 && break
  sleep 1
done
su postgres -c "psql -qtAc \"select 1 from pg_roles where rolname='fast'\"" | grep -q 1 ||
  su postgres -c "psql -qc \"create role fast login password 'fast' createdb\""
