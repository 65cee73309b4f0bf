#!/usr/bin/env bash
# Builds the tool and its tests, and runs the tests against the stand-in host (stubs/host.sh).
set -e
cd "$(dirname "$0")"
source stubs/host.sh
dotnet build -v q -nologo tests/CredentialChangeTool.Tests/CredentialChangeTool.Tests.csproj
cd tests/CredentialChangeTool.Tests/bin/Debug/net48
mono CredentialChangeTool.Tests.exe
