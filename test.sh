#!/usr/bin/env bash
# Installs what is missing, starts the stand-ins that the tests need, builds and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p .run
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT

wait_port() {
    for _ in $(seq 100); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "nothing listens on port $1" >&2
    return 1
}

# SQL Server stand-in, with the library's schema
dotnet build stubs/SqlServer -o .run/sqlserver -v q -nologo
dotnet .run/sqlserver/SqlServer.dll 14330 src/schema.sql > .run/sqlserver.log 2>&1 &
pids+=($!)
wait_port 14330

# Azure Blob storage: Azurite on loopback
[ -x node_modules/.bin/azurite-blob ] || npm ci --no-audit --no-fund
node_modules/.bin/azurite-blob --silent --inMemoryPersistence --skipApiVersionCheck --blobHost 127.0.0.1 --blobPort 10000 > .run/azurite.log 2>&1 &
pids+=($!)
wait_port 10000

dotnet test tests/Backend.Tests
