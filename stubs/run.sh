#!/usr/bin/env bash
# Starts ScrollShot (the Release build) with the stand-ins it needs on this machine: the licence
# server (license.example) and the update feed serving $FEED (stubs/update-feed/feed.json by default)
# at https://localhost:8443/feed.json, which the distribution folder's update-feed.txt names.
# Arguments are passed on to the program.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
out="$here/../src/bin/Release/net48"
python3 "$here/license-server/server.py" & license=$!
python3 "$here/update-feed/server.py" "${FEED:-$here/update-feed/feed.json}" 8443 & feed=$!
trap 'kill $license $feed 2>/dev/null' EXIT
[ -f "$out/update-feed.txt" ] || echo "https://localhost:8443/feed.json" > "$out/update-feed.txt"
sleep 1
cd "$out" && mono ScrollShot.exe "$@"
