#!/usr/bin/env bash
# Builds everything (the WinINet stand-in with gcc) and runs all tests under Mono (windows under Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Synopsis.slnx -nologo -v q
gcc -shared -fPIC -O2 -o bin/libwininet.so stubs/WinINet/wininet.c
export XDG_CONFIG_HOME="${XDG_CONFIG_HOME_TESTS:-$(mktemp -d)}"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
MONO_IOMAP=all xvfb-run -a mono "$runner" bin/Synopsis.Tests.exe -noshadow "$@"
