#!/usr/bin/env bash
# Builds the solution and runs every test; starts the servers the tests need first.
set -euo pipefail
cd "$(dirname "$0")"
./services.sh
# The program is written for a Russian desktop: dates, numbers and file names follow ru-RU.
export LANG=ru_RU.UTF-8
dotnet test MO_Cross.slnx
