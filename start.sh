#!/bin/sh
# Starts the driver through the host example, in a fresh network namespace with only loopback up,
# beside two WiZ light stand-ins (colour at 127.0.0.2, tunable white at 127.0.0.3) and the licence
# server stand-in (FF_SERVER). Type the example's commands; quit ends it and the stand-ins.
set -e
cd "$(dirname "$0")"
if [ "$1" != "--inside" ]; then
    dotnet build GalroRen.slnx -v q -nologo >&2
    exec unshare -n sh "$0" --inside
fi
ip link set lo up
logs=$(mktemp -d)
out=bin/Debug/net10.0
dotnet stubs/WizBulb/$out/WizBulb.dll 127.0.0.2 ESP01_SHRGB1C_31 a8bb50000002 >"$logs/light2.log" 2>&1 & pids="$!"
dotnet stubs/WizBulb/$out/WizBulb.dll 127.0.0.3 ESP01_SHTW1C_31 a8bb50000003 >"$logs/light3.log" 2>&1 & pids="$pids $!"
dotnet stubs/LicenceServer/$out/LicenceServer.dll 8765 1.1.0 >"$logs/licence.log" 2>&1 & pids="$pids $!"
trap 'kill $pids 2>/dev/null' EXIT
echo "stand-ins' output: $logs" >&2
sleep 1
FF_SERVER=http://127.0.0.1:8765/ dotnet example/$out/Example.dll
