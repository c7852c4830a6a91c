#!/usr/bin/env bash
# Builds everything (the stand-ins in stubs/ included) and runs the xunit tests under Mono.
set -uo pipefail
cd "$(dirname "$0")/.."
gcc -shared -fPIC -O2 -Wall -o stubs/savapi/libsavapi.so stubs/savapi/savapi.c || exit 1
dotnet build Dalrotia.slnx -nologo -v q || exit 1
# The update tool stand-in, signed with a throwaway certificate whose subject names Dalrotia.
keys=$(mktemp -d)
mcs -nologo -out:stubs/avupdate/avupdate.unsigned.exe stubs/avupdate/avupdate.cs || exit 1
openssl req -x509 -newkey rsa:2048 -nodes -keyout "$keys/key.pem" -out "$keys/cert.pem" -days 2 -subj "/CN=Dalrotia Update Test Signer/O=Dalrotia" 2>/dev/null || exit 1
rm -f stubs/avupdate/avupdate.exe
osslsigncode sign -certs "$keys/cert.pem" -key "$keys/key.pem" -in stubs/avupdate/avupdate.unsigned.exe -out stubs/avupdate/avupdate.exe >/dev/null || exit 1
rm -rf "$keys"
cp stubs/avupdate/avupdate.exe tests/bin/Debug/net48/ || exit 1
export MONO_IOMAP=all LD_LIBRARY_PATH="$PWD/stubs/savapi${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/bin/Debug/net48/Dalrotia.Tests.dll -parallel none -noappdomain | tee /tmp/xunit.log
rc=${PIPESTATUS[0]}
total=$(grep -oE 'Total: [0-9]+' /tmp/xunit.log | tail -1 | grep -oE '[0-9]+'); failed=$(grep -oE 'Failed: [0-9]+' /tmp/xunit.log | tail -1 | grep -oE '[0-9]+')
echo "$(( ${total:-0} - ${failed:-0} )) passed, ${failed:-0} failed"
exit $rc
