#!/usr/bin/env bash
# Builds everything (the service, the stand-ins in stubs/, the tests) and runs all tests.
# The tests connect to the service's TcpServer, which listens only on the addresses of Up
# interfaces (Mono does not count loopback as Up): they run inside a network namespace of their
# own with a veth pair (198.18.0.1 and 198.18.0.2), removed afterwards. Needs root for `ip netns`.
set -euo pipefail
cd "$(dirname "$0")"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build DORMELIO.sln

NS="dormelio-test-$$"
trap 'ip netns delete "$NS" 2>/dev/null || true' EXIT
ip netns add "$NS"
ip netns exec "$NS" ip link set lo up
ip netns exec "$NS" ip link add v0 type veth peer name v1
ip netns exec "$NS" ip addr add 198.18.0.1/24 dev v0
ip netns exec "$NS" ip addr add 198.18.0.2/24 dev v1
ip netns exec "$NS" ip link set v0 up
ip netns exec "$NS" ip link set v1 up
ip netns exec "$NS" dotnet test DORMELIO.sln --no-build "$@"
