#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests as root in a network namespace of their
# own: a veth pair (the program captures on nacap, the tests send on nasend) and dnsmasq as the
# namespace's resolver. The namespace, its resolv.conf and dnsmasq are removed on every exit.
set -u
cd "$(dirname "$0")/.."
ns=natest
pidfile=/run/natest-dnsmasq.pid

cleanup()
{
    [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null
    rm -f "$pidfile"
    ip netns del "$ns" 2>/dev/null
    rm -rf "/etc/netns/$ns"
}
cleanup
trap cleanup EXIT

# the registry can't be reached from inside the namespace
dotnet build tests || exit 1

ip netns add "$ns" || exit 1
ip -n "$ns" link set lo up
ip -n "$ns" link add nacap type veth peer name nasend
ip -n "$ns" link set nacap up
ip -n "$ns" link set nasend up
mkdir -p "/etc/netns/$ns"
echo "nameserver 127.0.0.1" > "/etc/netns/$ns/resolv.conf"
ip netns exec "$ns" dnsmasq --no-resolv --no-hosts --listen-address=127.0.0.1 --bind-interfaces --user=root \
    --pid-file="$pidfile" --host-record=long.test,192.0.2.10,3600 --host-record=short.test,192.0.2.11,300 || exit 1

ip netns exec "$ns" dotnet test tests --no-build
