#!/usr/bin/env bash
# Starts the SQL Server stand-in (stubs/SqlServerStandIn) on a fresh data folder, runs the tests
# under Mono against it, then stops it. Port: STANDIN_PORT, default 1433.
set -euo pipefail
cd "$(dirname "$0")"
export STANDIN_PORT="${STANDIN_PORT:-1433}" STANDIN_DATA="$(mktemp -d)"
dotnet build stubs/SqlServerStandIn -nologo -v q
dotnet stubs/SqlServerStandIn/bin/Debug/net10.0/SqlServerStandIn.dll &
standin=$!
trap 'kill $standin' EXIT
for _ in $(seq 50); do (echo > "/dev/tcp/127.0.0.1/$STANDIN_PORT") 2>/dev/null && break; sleep 0.2; done
dotnet test tests -nologo
