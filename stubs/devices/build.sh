#!/bin/bash
# Stand-in for serial cables (see ptyserial.c): builds libptyserial.so, the LD_PRELOAD library that lets Mono open
# the socat pseudo-terminals standing in for the POS's serial devices. Needs gcc.
# Usage: build.sh [output folder]   (default: this folder). Prints the library's path.
set -euo pipefail
src="$(cd "$(dirname "$0")" && pwd)"
out="$(mkdir -p "${1:-$src}" && cd "${1:-$src}" && pwd)"
gcc -Wall -Wextra -shared -fPIC -O2 -o "$out/libptyserial.so" "$src/ptyserial.c" -ldl
echo "$out/libptyserial.so"
