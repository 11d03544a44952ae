#!/bin/bash
# Stand-in for the Zenvitor ERP on this machine: builds the Access ODBC driver stand-in (../access-odbc), registers it
# with unixODBC under both Access driver names, creates the sample company's database (SQLite, in an .accdb file, from
# schema.sql + sample.sql) and the empty KDS database beside it, and writes the company's configuration where the
# ERP keeps it (Mono's HKCU registry), with the company's fiscal signing key.
# Usage: setup.sh [company folder]   (default: $HOME/ZenvitorERP). Re-running recreates both databases from scratch;
# the signing key is kept once made.
# Needs the Debian packages gcc, mono-complete, unixodbc, libsqliteodbc, libsqlite3-dev and sqlite3. Registering the
# driver writes /etc/odbcinst.ini (as root, or through sudo when it needs no password); otherwise it prints the
# ODBCSYSINI to export.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
folder="$(mkdir -p "${1:-$HOME/ZenvitorERP}" && cd "${1:-$HOME/ZenvitorERP}" && pwd)"
company_id=1
company_name="Restaurante Sabor do Atlântico, Lda"
warehouse=1
database="$folder/zenvitordb.accdb"
images="$folder/Imagens"
key="$folder/chave-assinatura.xml"
driver_dir="${XDG_DATA_HOME:-$HOME/.local/share}/zenvitor-access-odbc"

# 1. the driver stand-in, registered under both Access driver names
"$here/../access-odbc/build.sh" "$driver_dir" >/dev/null
registered() { odbcinst -q -d -n "Microsoft Access Driver ($1)" 2>/dev/null | grep -qx "Driver=$driver_dir/libaccshim.so"; }
if registered "*.mdb, *.accdb" && registered "*.mdb"; then
  :
elif [ "$(id -u)" -eq 0 ]; then
  odbcinst -i -d -f "$driver_dir/odbcinst.ini" >/dev/null
elif command -v sudo >/dev/null && sudo -n true 2>/dev/null; then
  sudo odbcinst -i -d -f "$driver_dir/odbcinst.ini" >/dev/null
else
  echo "Cannot write /etc/odbcinst.ini: export ODBCSYSINI=$driver_dir before starting the POS." >&2
fi

# 2. the company database, and the empty KDS database where LegacyKdsRepository.ResolveDatabasePath looks for it
rm -f "$database" "$database-wal" "$database-shm" "$database-journal"
cat "$here/schema.sql" "$here/sample.sql" | sqlite3 -bail "$database" >/dev/null
kds_key="$(sqlite3 "$database" "SELECT U.NIF || '-' || S.UNIDADE_ID FROM SUB_UNIDADES AS S LEFT JOIN UNIDADES AS U ON U.ID=S.UNIDADE_ID WHERE S.ID=$warehouse")"
kds="$folder/zenvitordb_kds_$kds_key.mdb"
rm -f "$kds" "$kds-wal" "$kds-shm" "$kds-journal"
sqlite3 "$kds" "PRAGMA journal_mode=WAL;" >/dev/null

# 3. the company's configuration and signing key
mkdir -p "$images"
tool="$(mktemp -d)"
trap 'rm -rf "$tool"' EXIT
mcs -nologo -out:"$tool/registry.exe" "$here/registry.cs"
mono "$tool/registry.exe" "$company_id" "$company_name" "$database" "$images" "$key" "$warehouse"
chmod 600 "$key"

echo "Zenvitor ERP stand-in ready: company $company_id ($company_name)"
echo "  database:    $database"
echo "  KDS:         $kds"
echo "  images:      $images"
echo "  signing key: $key"
echo "  driver:      $driver_dir/libaccshim.so"
