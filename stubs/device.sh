#!/usr/bin/env bash
# Starts the device stand-in (stubs/DeviceStandIn) for serial port n: a socat pty pair whose ends
# are $COMPORTS/COMn, the port that the program opens through stubs/kernel32.c, and
# $COMPORTS/COMn.unit, where the stand-in answers. Ctrl-C or a TERM ends both.
# Usage: stubs/device.sh n [stand-in options: --echo, --base hex, --rid model,firmware,bootloader,cpu,serial]
set -eu
port=$1
shift
dir=${COMPORTS:-.}
here=$(cd "$(dirname "$0")" && pwd)
pids=
trap 'kill $pids 2>/dev/null; wait' EXIT
trap 'exit 0' INT TERM
rm -f "$dir/COM$port" "$dir/COM$port.unit"
socat pty,raw,echo=0,link="$dir/COM$port" pty,raw,echo=0,link="$dir/COM$port.unit" &
pids=$!
while [ ! -e "$dir/COM$port.unit" ]; do sleep 0.1; done
mono "$here/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe" "$dir/COM$port.unit" "$@" &
pids="$pids $!"
wait
