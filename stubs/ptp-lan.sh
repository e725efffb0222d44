#!/bin/bash
# Stand-in for the instrument LAN: network namespaces on one bridge with real PTP clocks from linuxptp
# (ptp4l) and ptpd, and the VXI-11 responder of the instrument in ptp-gm (see shared/ENVIRONMENT.md).
# Usage (as root): bash stubs/ptp-lan.sh start|stop
set -u
RUN=/run/ptp-lan
BR=ptp-br
NS="ptp-gm ptp-sl ptp-mgr ptp-d3"
declare -A MAC=([ptp-gm]=02:00:00:77:00:01 [ptp-sl]=02:00:00:77:00:02 [ptp-mgr]=02:00:00:77:00:03 [ptp-d3]=02:00:00:77:00:04)
declare -A IP=([ptp-gm]=169.254.77.1 [ptp-sl]=169.254.77.2 [ptp-mgr]=169.254.77.3 [ptp-d3]=169.254.77.4)

stop() {
  for f in "$RUN"/*.pid; do
    [ -f "$f" ] || continue
    pid=$(cat "$f"); rm -f "$f"
    kill "$pid" 2>/dev/null || continue
    for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    kill -9 "$pid" 2>/dev/null
  done
  for n in $NS; do
    ip link del "$n-br" 2>/dev/null
    ip netns del "$n" 2>/dev/null
  done
  ip link del "$BR" 2>/dev/null
  rm -rf /etc/netns/ptp-mgr
  return 0
}

# bg NAME NS CMD...: run CMD in namespace NS in the background, pid and log under $RUN.
bg() {
  local name=$1 ns=$2; shift 2
  ip netns exec "$ns" "$@" >"$RUN/$name.log" 2>&1 &
  echo $! >"$RUN/$name.pid"
}

start() {
  stop   # idempotent: clears a LAN (or leftovers of one) already there
  set -e
  mkdir -p "$RUN"
  ip link add "$BR" type bridge mcast_snooping 0   # flood multicast to every port
  ip link set "$BR" up
  for n in $NS; do
    ip netns add "$n"
    ip link add "$n" type veth peer name "$n-br"
    ip link set "$n-br" master "$BR"
    sysctl -qw "net.ipv6.conf.$n-br.disable_ipv6=1" || true
    ip link set "$n-br" up
    ip link set "$n" netns "$n"
    ip -n "$n" link set lo up
    ip netns exec "$n" sysctl -qw "net.ipv6.conf.$n.disable_ipv6=1" || true
    ip -n "$n" link set "$n" address "${MAC[$n]}"
    ip -n "$n" addr add "${IP[$n]}/24" dev "$n"
    ip -n "$n" link set "$n" up
    ip -n "$n" route add 224.0.0.0/4 dev "$n"
  done
  # -m: log to stdout (the .log files). Own --uds_address: the UNIX socket path
  # (/var/run/ptp4l by default) is not per namespace, so the two ptp4l would clash.
  # ptpd: lock and status files under $RUN instead of /var/run.
  bg ptp4l-gm ptp-gm ptp4l -i ptp-gm -S -4 --priority1 100 --free_running 1 --uds_address "$RUN/ptp4l-gm.sock" -m
  bg ptp4l-d3 ptp-d3 ptp4l -i ptp-d3 -S -4 --domainNumber 3 --free_running 1 --uds_address "$RUN/ptp4l-d3.sock" -m
  bg ptpd-sl ptp-sl ptpd -C -i ptp-sl -s -n --ptpengine:management_set_enable=Y \
    --global:lock_directory="$RUN" --global:status_file="$RUN/ptpd.status"
  # The instrument's VXI-11 portmapper in ptp-gm, and its name for the reverse lookup in ptp-mgr.
  bg vxi11 ptp-gm python3 "$(dirname "$0")/vxi11-responder.py"
  mkdir -p /etc/netns/ptp-mgr
  printf '127.0.0.1\tlocalhost\n::1\t\tlocalhost ip6-localhost ip6-loopback\n%s\tgm-instrument\n' "${IP[ptp-gm]}" >/etc/netns/ptp-mgr/hosts
  set +e
  for _ in $(seq 60); do
    if ip netns exec ptp-mgr pmc -4 -i ptp-mgr -b 0 'GET PORT_DATA_SET' 2>/dev/null |
        grep -A3 '^\s*020000\.fffe\.770002-' | grep -q 'portState *SLAVE'; then
      echo "ptp-lan: started (ptpd slave is SLAVE)"; return 0
    fi
    sleep 1
  done
  echo "ptp-lan: timed out waiting for the ptpd slave to be SLAVE" >&2
  for f in "$RUN"/*.log; do echo "== $f"; tail -n 30 "$f"; done >&2
  return 1
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
