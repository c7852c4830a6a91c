#!/usr/bin/env bash
# Builds everything (the stand-ins in stubs/ included) and runs the xunit tests under Mono.
set -uo pipefail
cd "$(dirname "$0")/.."
gcc -shared -fPIC -O2 -Wall -o stubs/savapi/libsavapi.so stubs/savapi/savapi.c || exit 1
dotnet build Dalrotia.slnx -nologo -v q || exit 1
export MONO_IOMAP=all LD_LIBRARY_PATH="$PWD/stubs/savapi${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/bin/Debug/net48/Dalrotia.Tests.dll -parallel none -noappdomain | tee /tmp/xunit.log
rc=${PIPESTATUS[0]}
total=$(grep -oE 'Total: [0-9]+' /tmp/xunit.log | tail -1 | grep -oE '[0-9]+'); failed=$(grep -oE 'Failed: [0-9]+' /tmp/xunit.log | tail -1 | grep -oE '[0-9]+')
echo "$(( ${total:-0} - ${failed:-0} )) passed, ${failed:-0} failed"
exit $rc
