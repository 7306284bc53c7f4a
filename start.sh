#!/usr/bin/env bash
# The start: builds the game and the server stand-in, starts the server stand-in in the
# background, runs the game on the typed input (standard input) with http_proxy pointing at the
# lobby stand-in, and stops the server when the game ends.
set -euo pipefail
cd "$(dirname "$0")"
lobby=${LOBBY_PORT:-8086}
log=${SERVER_LOG:-${TMPDIR:-/tmp}/kiekko-server.log}
dotnet build -nologo -v q Kiekko.csproj >&2
dotnet build -nologo -v q stubs/server/Server.csproj >&2
dotnet stubs/server/bin/Debug/net10.0/Server.dll "$lobby" "${PLAIN_PORT:-7001}" "${PRACTICE_PORT:-7002}" >"$log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for i in $(seq 100); do
	(exec 3<>"/dev/tcp/127.0.0.1/$lobby") 2>/dev/null && break
	sleep 0.1
done
(exec 3<>"/dev/tcp/127.0.0.1/$lobby") 2>/dev/null || { echo "the server stand-in did not start; see $log" >&2; exit 1; }
http_proxy="http://127.0.0.1:$lobby" dotnet bin/Debug/net10.0/Kiekko.dll
