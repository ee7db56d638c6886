#!/usr/bin/env bash
# Builds the solution and runs every test; later stages start the servers the tests need here.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Mars.sln -nologo -v q
dotnet test Mars.sln --no-build -nologo
