#!/usr/bin/env bash
# Starts the local replacement of the web sites (stubs/Sites) in the background and the phone host
# (stubs/Phone) with the app, pointed at it through http_proxy; the server stops when the host quits.
# The host reads commands from standard input (see README.md). The phone's storage is kept in .phone/.
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q stubs/Phone/Phone.csproj >&2
dotnet build -nologo -v q stubs/Sites/Sites.csproj >&2
port=${PORT:-8080}
dotnet stubs/Sites/bin/Debug/net10.0/Sites.dll --port "$port" >&2 &
sites=$!
trap 'kill $sites 2>/dev/null' EXIT
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null && break; sleep 0.2; done
export XDG_DATA_HOME=${XDG_DATA_HOME:-$PWD/.phone}
http_proxy=http://127.0.0.1:$port dotnet stubs/Phone/bin/Debug/net10.0/Phone.dll
