#!/usr/bin/env bash
# Starts OdakYKS under Mono, with the web service stand-in (stubs/ApiServer) on 127.0.0.1 and ODAKYKS_API pointed at it.
# The stand-in stops when the program exits. ODAKYKS_PORT chooses its port (default 5080).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/OdakYKS.csproj -nologo -v q
dotnet build stubs/ApiServer/ApiServer.csproj -nologo -v q
port="${ODAKYKS_PORT:-5080}"
mono stubs/ApiServer/bin/Debug/net48/ApiServer.exe "http://127.0.0.1:$port/" &
server=$!
trap 'kill "$server"' EXIT
ODAKYKS_API="http://127.0.0.1:$port" mono src/bin/Debug/net48/OdakYKS.exe
