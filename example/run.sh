#!/usr/bin/env bash
# Runs the example on a request file (requests.json unless another is named), with the SQL Server stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."
source stubs/start.sh
requests=$(realpath "${1:-example/requests.json}")

start_sql src/schema.sql example/example.sql
dotnet run --project example -- "$requests"
