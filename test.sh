#!/usr/bin/env bash
# Builds the solution and runs every test; starts the servers the tests need first.
set -euo pipefail
cd "$(dirname "$0")"
./services.sh
dotnet test MO_Cross.slnx
