#!/usr/bin/env bash
# Builds both parts and runs both test projects.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build 002_PortalLocalInfo/src
dotnet test 002_PortalLocalInfo/tests
