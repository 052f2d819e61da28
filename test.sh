#!/bin/sh
# Builds every project (restore needs the registry, so outside any namespace), then runs the tests
# in a fresh network namespace with only loopback up: the driver's discovery broadcasts to and
# sweeps every network the machine is on, and the tests use 127.0.0.x only.
set -e
cd "$(dirname "$0")"
dotnet build GalroRen.slnx
exec unshare -n sh -c 'ip link set lo up && exec dotnet test GalroRen.slnx --no-build'
