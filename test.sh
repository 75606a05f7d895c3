#!/usr/bin/env bash
# Installs what is missing, starts the stand-ins that the tests need, builds and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
source stubs/start.sh

start_sql src/schema.sql
start_azurite
start_mail

dotnet build tests/Backend.Tests -v q -nologo
env "${MAIL_ENV[@]}" dotnet test tests/Backend.Tests --no-build
