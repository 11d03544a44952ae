#!/bin/bash
# Stand-in for the Microsoft Access ODBC driver: builds libaccshim.so (shim.c) for this machine's architecture
# and odbcinst.ini, the unixODBC driver entries that register it under both Access driver names.
# Needs gcc and the Debian packages libsqliteodbc, libsqlite3-dev, unixodbc (see ../erp/setup.sh).
# Usage: build.sh [output folder]   (default: this folder)
set -euo pipefail
src="$(cd "$(dirname "$0")" && pwd)"
out="$(mkdir -p "${1:-$src}" && cd "${1:-$src}" && pwd)"
multiarch="$(dpkg-architecture -qDEB_HOST_MULTIARCH 2>/dev/null || gcc -print-multiarch)"
odbcdir="/usr/lib/$multiarch/odbc"
[ -f "$odbcdir/libsqlite3odbc.so" ] || { echo "SQLite ODBC driver not found in $odbcdir (apt-get install libsqliteodbc)" >&2; exit 1; }
gcc -Wall -Wextra -shared -fPIC -O2 -DREAL_DRIVER="\"$odbcdir/libsqlite3odbc.so\"" -o "$out/libaccshim.so" "$src/shim.c" \
    -L"$odbcdir" -Wl,--no-as-needed -l:libsqlite3odbc.so -Wl,--as-needed -lsqlite3 -ldl -lpthread -Wl,-rpath,"$odbcdir"
for name in "Microsoft Access Driver (*.mdb, *.accdb)" "Microsoft Access Driver (*.mdb)"; do
  printf '[%s]\nDescription=Access stand-in: SQLite through sqliteodbc and accshim\nDriver=%s\nSetup=%s\n\n' \
    "$name" "$out/libaccshim.so" "$odbcdir/libsqlite3odbc.so"
done > "$out/odbcinst.ini"
echo "$out/libaccshim.so"
