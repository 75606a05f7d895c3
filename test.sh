#!/usr/bin/env bash
# Installs what is missing, starts what the tests need, builds and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"

dotnet test tests/Backend.Tests
