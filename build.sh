#!/usr/bin/env bash
# Builds the plug-in and everything around it.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -nologo -v q ThanksBLL.csproj
dotnet build -nologo -v q tests/Tests.csproj
