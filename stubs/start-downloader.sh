#!/usr/bin/env bash
# Starts the downloader here, under Mono, against the firmware server stand-in (see README):
#   bash stubs/start-downloader.sh <server root folder> [port]
set -euo pipefail
root=$(cd "$1" && pwd)
port=${2:-8080}
cd "$(dirname "$0")/.."
exe=FD_IPSW_Downloader/bin/Debug/net48

dotnet build IPSW.sln
# 7z.exe and 7z.dll where the downloader looks for them: its exe folder (findLimitDMG) and beside
# the Mono runtime (extractDMG).
cp stubs/7z.exe stubs/7z.dll "$exe/"
cp stubs/7z.exe stubs/7z.dll "$(dirname "$(readlink -f "$(command -v mono)")")/"
echo "127.0.0.1:$port" > "$exe/domain.txt"
sed -i "s|key=\"ipswUrl\" value=\"[^\"]*\"|key=\"ipswUrl\" value=\"http://127.0.0.1:$port/ipsw_list.json\"|" "$exe/FDIPSWDownloader.exe.config"

mono stubs/FirmwareServer/bin/Debug/net48/FirmwareServer.exe "$root" "$port" &
trap 'kill $!' EXIT
cd "$exe"
# The downloader's log goes to the terminal too.
export MONO_TRACE_LISTENER=Console.Out
if [ -n "${DISPLAY:-}" ]; then
    mono FDIPSWDownloader.exe
else
    xvfb-run -a mono FDIPSWDownloader.exe
fi
