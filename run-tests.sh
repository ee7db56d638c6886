#!/usr/bin/env bash
# Builds the solution, starts the servers the tests need on 127.0.0.1 (PostgreSQL 15 with PostGIS,
# Redis, the MongoDB stand-in) and runs every test.
set -euo pipefail
cd "$(dirname "$0")"

wait_port() { for _ in $(seq 1 120); do (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.5; done; echo "port $1 not open" >&2; return 1; }

dotnet build Mars.sln -nologo -v q
dotnet build stubs/MongoStub -nologo -v q

pg_lsclusters -h | grep -q '^15 *main ' || pg_createcluster 15 main >/dev/null
pg_ctlcluster 15 main start 2>/dev/null || true
redis-cli -h 127.0.0.1 ping >/dev/null 2>&1 || redis-server --bind 127.0.0.1 --port 6379 --save '' --daemonize yes >/dev/null
if ! (echo > /dev/tcp/127.0.0.1/27017) 2>/dev/null; then
  dotnet stubs/MongoStub/bin/Debug/net10.0/MongoStub.dll 27017 > /tmp/mongostub.log 2>&1 &
  stub=$!
  trap 'kill $stub 2>/dev/null || true' EXIT
fi
wait_port 5432; wait_port 6379; wait_port 27017
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\""

dotnet test Mars.sln --no-build -nologo
