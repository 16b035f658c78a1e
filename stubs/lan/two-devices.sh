#!/usr/bin/env bash
# Two devices on a private link: the helm's laptop and a crew phone, each a stubs/Host process in a
# network namespace of its own, joined by a veth pair (helm v0 10.77.0.1/24, crew v1 10.77.0.2/24).
# Nothing here sees the machine's real network. Needs root (unshare --net) and `ip` (iproute2).
#
#   stubs/lan/two-devices.sh HOST_DLL WORKDIR [HELM_COMMANDS CREW_COMMANDS]
#
# HOST_DLL is the built SyneVan.Host.dll. WORKDIR gets helm/ and crew/ (the devices' --data
# folders; kept if present), helm.in/crew.in (fifos each Host reads its commands from) and
# helm.out/crew.out (what each printed). With command files, each is fed to its device (a line
# "@wait helm|crew TEXT" waits (up to a minute) until that device has printed TEXT; "$INVITE" in a line is the last
# JTB1- code the helm device printed; stubs/lan/helm.txt and crew.txt are such a pair: sharing, an
# invite, the crew phone joining with it and syncing); without, write lines to the fifos yourself
# (echo "menu Sharing" > WORKDIR/helm.in) and end each device with "quit". helm.pid/crew.pid name a
# process in each namespace, to run a tool beside that device: nsenter --net=/proc/PID/ns/net curl ...
# No web service answers (--services http://127.0.0.1:9 inside each namespace). The script returns
# when both devices have quit (or after TWO_DEVICES_LIMIT seconds, 600), printing both outputs.
set -euo pipefail
if [ "${1:-}" = "--crew-side" ]; then            # inside the crew's namespace: wait for v1, then run
    shift; dll=$1 work=$2
    for _ in $(seq 100); do ip link show v1 >/dev/null 2>&1 && break; sleep 0.1; done
    ip link set lo up
    ip addr add 10.77.0.2/24 dev v1
    ip link set v1 up
    ip route add 224.0.0.0/4 dev v1
    exec timeout "${TWO_DEVICES_LIMIT:-600}" dotnet "$dll" --data "$work/crew" --platform android --services http://127.0.0.1:9 < "$work/crew.in" > "$work/crew.out" 2>&1
fi
if [ "${1:-}" != "--helm-side" ]; then          # start: a namespace for the helm, this script again inside
    [ $# -ge 2 ] || { sed -n '2,15p' "$0"; exit 2; }
    command -v ip >/dev/null || { echo "two-devices: 'ip' is missing (apt-get install -y iproute2)"; exit 1; }
    dll=$(readlink -f "$1"); work=$(mkdir -p "$2" && readlink -f "$2"); shift 2
    exec unshare --net -- bash "$(readlink -f "$0")" --helm-side "$dll" "$work" "$@"
fi
shift; dll=$1 work=$2 helmcmds=${3:-} crewcmds=${4:-}
mkdir -p "$work/helm" "$work/crew"
rm -f "$work/helm.in" "$work/crew.in"; mkfifo "$work/helm.in" "$work/crew.in"
: > "$work/helm.out"; : > "$work/crew.out"
ip link set lo up
unshare --net -- bash "$0" --crew-side "$dll" "$work" & crew=$!
sleep 0.2
ip link add v0 type veth peer name v1 netns "$crew"
ip addr add 10.77.0.1/24 dev v0
ip link set v0 up
ip route add 224.0.0.0/4 dev v0
timeout "${TWO_DEVICES_LIMIT:-600}" dotnet "$dll" --data "$work/helm" --services http://127.0.0.1:9 < "$work/helm.in" > "$work/helm.out" 2>&1 & helm=$!
echo $helm > "$work/helm.pid"; echo $crew > "$work/crew.pid"   # nsenter --net=/proc/PID/ns/net ... runs beside a device
# Hold both fifos open so each Host reads until it is told "quit" (writers may come and go).
exec 3>"$work/helm.in" 4>"$work/crew.in"
feed() {   # feed FILE FD: each line to the device, with @wait and $INVITE
    local line dev text i fd
    while IFS= read -r line || [ -n "$line" ]; do
        if [[ $line == "@wait "* ]]; then
            read -r _ dev text <<<"$line"
            fd=3; [ "$dev" = crew ] && fd=4      # the Host prints its page after each command
            for ((i = 0; i < 60; i++)); do grep -qF -- "$text" "$work/$dev.out" && break; echo "wait 0.5" >&$fd; sleep 1; done
            continue
        fi
        if [[ $line == *'$INVITE'* ]]; then
            line=${line//'$INVITE'/$(grep -o 'JTB1-[A-Za-z0-9_-]*' "$work/helm.out" | tail -1)}
        fi
        printf '%s\n' "$line" >&"$2"
    done < "$1"
}
if [ -n "$helmcmds" ]; then feed "$helmcmds" 3 & fh=$!; fi
if [ -n "$crewcmds" ]; then feed "$crewcmds" 4 & fc=$!; fi
[ -n "$helmcmds" ] && wait $fh; [ -n "$crewcmds" ] && wait $fc
wait $helm || true; wait $crew || true
exec 3>&- 4>&-
echo "===== helm (10.77.0.1) ====="; cat "$work/helm.out"
echo "===== crew (10.77.0.2) ====="; cat "$work/crew.out"
