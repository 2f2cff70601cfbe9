#!/usr/bin/env bash
# Starts the product's server stand-in (with its example draws file) and stubs/Host, the stand-in
# for the WebView2 window, both on 127.0.0.1, and prints the address to open. Ctrl+C stops the
# host, as closing the window stops the client; the server stand-in keeps running, as the product's
# server does, and the next start uses it again. `stubs/start.sh stop` stops it.
set -euo pipefail
cd "$(dirname "$0")/.."
server_url=http://127.0.0.1:5091
host_url=http://127.0.0.1:5090
# The firewall stand-in's commands (netsh, powershell, ...) come before the machine's own.
if [ -d stubs/windows-commands ]; then export PATH="$PWD/stubs/windows-commands:$PATH"; fi

server_dll=stubs/Server/bin/Debug/net10.0/UserValidity.Server.Stub.dll
if [ "${1:-}" = stop ]; then pkill -f "$server_dll" || true; exit 0; fi

dotnet build stubs/Server/UserValidity.Server.Stub.csproj -v q -nologo -clp:ErrorsOnly
dotnet build stubs/Host/Host.csproj -v q -nologo -clp:ErrorsOnly

quiet=--Logging:LogLevel:Default=Warning
if ! pgrep -f "$server_dll" > /dev/null; then
    setsid dotnet "$server_dll" --urls "$server_url" --Draws "$PWD/stubs/Server/draws.json" "$quiet" \
        > /dev/null 2>&1 < /dev/null &
fi
USERVALIDITY_CLIENT_SERVER_URL="$server_url" dotnet stubs/Host/bin/Debug/net10.0/Host.dll \
    --urls "$host_url" "$quiet" &
host=$!
trap 'kill "$host" 2>/dev/null; wait' INT TERM EXIT

echo "在浏览器中打开 $host_url （Ctrl+C 停止）"
wait -n
