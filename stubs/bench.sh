#!/usr/bin/env bash
# STAND-IN for the hardware bench: runs the command it is given where the server's own checks find
# a controller. Ethernet: a network namespace with a veth pair on one subnet, the controller
# stand-in (stubs/Controller) listening on the peer's address. Serial: two pty pairs (socat), one end
# of each linked as /dev/<port> and listed under a tmpfs over /sys/class/tty in a private mount
# namespace, the other end held by the stand-in. Needs root, iproute2 and socat.
#   stubs/bench.sh dotnet run --project SyvaZoServerCoreConsole
# A client in another terminal joins with: ip netns exec syvazo-bench <client>
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
export SZ_BENCH_NS=syvazo-bench SZ_HOST_IP=10.77.0.1 SZ_CONTROLLER_IP=10.77.0.2 SZ_CONTROLLER_PORT=50000
export SZ_RS232_PORT=/dev/ttyZV0 SZ_USER1_PORT=/dev/ttyZV1
work=$(mktemp -d)
pids=()
cleanup() {
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
    wait 2>/dev/null || true
    ip netns del "$SZ_BENCH_NS" 2>/dev/null || true
    for port in "$SZ_RS232_PORT" "$SZ_USER1_PORT"; do [ -L "$port" ] && [ ! -e "$port" ] && rm -f "$port"; done
    rm -rf "$work"
}
trap cleanup EXIT

# Built out here: the namespace has no route to the package source.
dotnet build "$root/SyvaZoServerCore.slnx" -nologo -v q >&2

ip netns add "$SZ_BENCH_NS"
ip netns exec "$SZ_BENCH_NS" sh -ec "
    ip link set lo up
    ip link add sz-host type veth peer name sz-ctrl
    ip addr add $SZ_HOST_IP/24 dev sz-host
    ip addr add $SZ_CONTROLLER_IP/24 dev sz-ctrl
    ip link set sz-host up
    ip link set sz-ctrl up"

for port in "$SZ_RS232_PORT" "$SZ_USER1_PORT"; do
    socat pty,raw,echo=0,link="$port" pty,raw,echo=0,link="$work/$(basename "$port")" & pids+=($!)
done
for i in $(seq 50); do [ -e "$SZ_RS232_PORT" ] && [ -e "$SZ_USER1_PORT" ] && break; sleep 0.1; done

ip netns exec "$SZ_BENCH_NS" dotnet "$root/stubs/Controller/bin/Debug/net10.0/Controller.dll" \
    "$SZ_CONTROLLER_IP" "$SZ_CONTROLLER_PORT" "$work/$(basename "$SZ_RS232_PORT")" "$work/$(basename "$SZ_USER1_PORT")" >&2 & pids+=($!)
for i in $(seq 100); do
    ip netns exec "$SZ_BENCH_NS" bash -c "exec 3<>/dev/tcp/$SZ_CONTROLLER_IP/$SZ_CONTROLLER_PORT" 2>/dev/null && break; sleep 0.1
done

ip netns exec "$SZ_BENCH_NS" unshare --mount --propagation private sh -ec '
    mount -t tmpfs syvazo-bench-tty /sys/class/tty
    for port in "$SZ_RS232_PORT" "$SZ_USER1_PORT"; do mkdir -p "/sys/class/tty/$(basename "$port")/device/tty"; done
    exec "$@"' sh "$@"
