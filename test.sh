#!/usr/bin/env bash
# Builds everything and runs all the tests; fails when any of them fails.
set -e
cd "$(dirname "$0")"
dotnet build PrivobexBuildMaster.sln
mono tests/Uninstaller.Tests/bin/Debug/net48/Uninstaller.Tests.exe
dotnet test tests/Shims.Tests --no-build
