#!/usr/bin/env bash
# Builds the plug-in, the example, the stand-ins in stubs/ and the tests.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o stubs/winapi/libwinapi.so stubs/winapi/winapi.c -lpthread
for project in ThanksBLL.csproj example/PlatformsExample/PlatformsExample.csproj example/Host/Host.csproj stubs/LiveServer/LiveServer.csproj tests/Tests.csproj; do
  dotnet build -nologo -v q "$project"
done
