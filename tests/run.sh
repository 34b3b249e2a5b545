#!/usr/bin/env bash
# Runs the tests under Mono, through stubs/run.sh (LiveServer and stubs/hosts), in a virtual display for the
# WinForms dialogs.
set -euo pipefail
cd "$(dirname "$0")/.."
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
HOME=$(mktemp -d)   # the plug-in keeps its answers and use report under the home folder
export HOME
stubs/run.sh xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Tests.dll -noshadow "$@"
