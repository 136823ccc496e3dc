#!/usr/bin/env bash
# Builds both parts and runs both test projects.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build 002_PortalLocalInfo/src
dotnet test 002_PortalLocalInfo/tests
dotnet build 001_PortalSetup/tests
xunit="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
MONO_IOMAP=all xvfb-run -a mono "$xunit" 001_PortalSetup/tests/bin/Debug/net48/PortalSetup.Tests.dll
