#!/bin/bash
# Stand-in for the HTTP services the POS calls (card terminal middleware, online ordering API, WhatsApp gateway,
# tax-id lookup, VIES, loyalty points, portal link): points the company's settings at the local server (settings.cs)
# and runs it (server.py) in the foreground on 127.0.0.1 until Ctrl+C.
# Usage: start.sh [port (default 8765)] [company id (default 1, the ERP stand-in's sample company)]
# The API key the server accepts, written into the settings too, is HTTP_STANDIN_API_KEY or a new random one.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
port="${1:-8765}"
company="${2:-1}"
key="${HTTP_STANDIN_API_KEY:-$(python3 -c 'import secrets; print(secrets.token_hex(16))')}"
tool="$(mktemp -d)"
trap 'rm -rf "$tool"' EXIT
mcs -nologo -out:"$tool/settings.exe" "$here/settings.cs"
mono "$tool/settings.exe" "$company" "http://127.0.0.1:$port/" "$key"
rm -rf "$tool"
echo "Company $company's settings point at http://127.0.0.1:$port/ (API key $key)."
HTTP_STANDIN_API_KEY="$key" exec python3 "$here/server.py" --port "$port"
