#!/bin/bash
# Builds every part and runs all tests: inside a network namespace with only loopback (the server and the
# UDP heartbeat stay on this machine), under a virtual display (the forms), with a registry of its own.
set -e
cd "$(dirname "$0")"
dotnet build RestoreSure.sln
unshare -n sh -c 'ip link set lo up; MONO_IOMAP=all MONO_REGISTRY_PATH=$(mktemp -d) xvfb-run -a dotnet test --no-build tests/RestoreSure.Tests'
