#!/usr/bin/env bash
# Installs the party server stand-in's npm packages, builds every project of the solution and
# runs the tests (they start the stand-in server themselves).
set -euo pipefail
cd "$(dirname "$0")"
npm ci --prefix stubs/party-server
dotnet build Symerex.sln
dotnet test tests/Symerex.Tests/Symerex.Tests.csproj --no-build
