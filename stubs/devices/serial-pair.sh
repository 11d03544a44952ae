#!/bin/bash
# Stand-in for a serial device's cable: a socat pty pair. The POS opens the first end as its COM port (the name set
# in CONFIG, e.g. LINE_DISPLAY\PortName); the second end is the device: read it to see the bytes the POS wrote
# (line display), write to it what the device would send (card reader, scanner, scale). Runs until Ctrl+C.
# Start the POS with LD_PRELOAD=<libptyserial.so from build.sh> so that Mono can open the pty (see ptyserial.c).
# Usage: serial-pair.sh <POS end path> <device end path>   e.g. serial-pair.sh /tmp/ttyPOS0 /tmp/ttyDEV0
set -euo pipefail
[ $# -eq 2 ] || { echo "usage: serial-pair.sh <POS end> <device end>" >&2; exit 2; }
command -v socat >/dev/null || { echo "socat is missing (apt-get install socat)" >&2; exit 1; }
exec socat "pty,raw,echo=0,link=$1" "pty,raw,echo=0,link=$2"
