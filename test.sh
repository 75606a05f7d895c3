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

# SMTP server and SendGrid's API: stand-ins on loopback, with TLS from a local CA
export OPENSSL_CONF="$PWD/stubs/Mail/openssl.cnf"
rm -rf .run/mail
dotnet build stubs/Mail -o .run/mailhost -v q -nologo
dotnet .run/mailhost/Mail.dll .run/mail backend@localhost secreto 8025 > .run/mail.log 2>&1 &
pids+=($!)
wait_port 25
wait_port 8025
cat /etc/ssl/certs/ca-certificates.crt .run/mail/ca.pem > .run/ca-bundle.pem

dotnet build tests/Backend.Tests -v q -nologo
MAIL_DIR="$PWD/.run/mail" SSL_CERT_FILE="$PWD/.run/ca-bundle.pem" HTTPS_PROXY=http://127.0.0.1:8025 NO_PROXY=localhost,127.0.0.1 \
    dotnet test tests/Backend.Tests --no-build
