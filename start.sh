#!/usr/bin/env bash
# Builds ElraRa and its stand-ins, lays out run/ afresh (spool queues from example/spool, the
# cloud stand-in's jobs from example/cloud) and runs the service under mono-service until
# Ctrl-C or SIGTERM, which stops it through OnStop.
# Usage: ./start.sh [CONFIG.json]   (default example/config.json)
set -euo pipefail
top=$(cd "$(dirname "$0")" && pwd)
config=$(realpath "${1:-example/config.json}")
cd "$top"
bash stubs/build.sh
dotnet build ElraRa.csproj -o run/bin -v q -nologo
dotnet build stubs/StandIns -o run/standins -v q -nologo
rm -rf run/spool run/cloud run/printer run/bin/Logs run/bin/temp run/bin/Jobs_*.txt run/elrara.lock
cp -r example/spool run/spool
cp -r example/cloud run/cloud
mkdir -p run/printer "run/bin/C:/Windows/Sysnative"
cp "$config" run/bin/config.json
cp stubs/SendPDFtoPrinter.exe run/bin/
setting() { sed -n "s/.*\"$1\": *\"\([^\"]*\)\".*/\1/p" "$config" | head -n 1; }
port=$(setting solvibex-cloud-server | sed -n 's/.*:\([0-9][0-9]*\).*/\1/p')
export ELRARA_SPOOL="$top/run/spool" MONO_IOMAP=all LD_LIBRARY_PATH="$top/stubs/lib" PATH="$top/stubs:$PATH"
cd run
mono standins/StandIns.exe cloud "${port:-8765}" "$(setting customer-id)" printer &
standins=$!
mono-service --debug -d:"$top/run/bin" -l:"$top/run/elrara.lock" "$top/run/bin/ElraRa.exe" &
service=$!
trap 'kill -TERM $service 2>/dev/null; wait $service; kill $standins' TERM INT
wait $service || true
kill $standins 2>/dev/null || true
