#!/usr/bin/env bash
# Builds the browser, its updater, the WebView2 stand-in and the tests, then runs the tests under
# Mono and Xvfb with HOME set to a fresh folder, so that no earlier settings are read.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Project_Veldevex.slnx -c Release
packages=$(dotnet nuget locals global-packages --list | sed "s/^global-packages: //")
runner="${packages%/}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
test_home=$(mktemp -d)
HOME="$test_home" xvfb-run -a -s "-screen 0 1280x900x24" \
    mono "$runner" tests/Project_Veldevex.Tests/bin/Release/net48/Project_Veldevex.Tests.dll -noshadow "$@"
