#!/usr/bin/env bash
# The LAN for the stand-ins: two network namespaces joined by a veth pair, the host side
# 192.168.77.1/24 and the device side 192.168.77.2/24. device.py runs in the device namespace;
# the arguments run in the host namespace with stubs/ on PATH and DEVICE_ADDRESS set. Discovery's
# broadcasts stay inside. Everything is removed on exit.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
host=afhost$$ device=afdevice$$
cleanup() {
    [ -n "${device_pid:-}" ] && kill "$device_pid" 2>/dev/null || true
    ip netns del "$host" 2>/dev/null || true
    ip netns del "$device" 2>/dev/null || true
}
trap cleanup EXIT
ip netns add "$host"
ip netns add "$device"
ip link add "afh$$" netns "$host" type veth peer name "afd$$" netns "$device"
ip -n "$host" addr add 192.168.77.1/24 dev "afh$$"
ip -n "$device" addr add 192.168.77.2/24 dev "afd$$"
for namespace in "$host" "$device"; do ip -n "$namespace" link set lo up; done
ip -n "$host" link set "afh$$" up
ip -n "$device" link set "afd$$" up
ip netns exec "$device" python3 "$here/device.py" &
device_pid=$!
for attempt in $(seq 1 50); do
    ip netns exec "$device" ss -Hlnut | grep -q ':6811 ' && ip netns exec "$device" ss -Hlnut | grep -q ':2222 ' && break
    sleep 0.1
done
export PATH="$here:$PATH" DEVICE_ADDRESS=192.168.77.2 DEVICE_MAC=$(ip netns exec "$device" cat "/sys/class/net/afd$$/address")
ip netns exec "$host" "$@"
