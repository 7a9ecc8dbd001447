#!/bin/sh
# Starts the live console stand-in (server.py, see there) and Debian's chromium showing it with
# the DevTools port 9222 the app reads. Usage: start.sh SCRIPT.jsonl [PORT]   (Ctrl-C stops both)
here=$(cd "$(dirname "$0")" && pwd)
port=${2:-8765}
profile=$(mktemp -d)
sandbox=""; [ "$(id -u)" = 0 ] && sandbox=--no-sandbox
python3 "$here/server.py" "$1" --port "$port" &
server=$!
trap 'kill $server $browser 2>/dev/null; wait; rm -rf "$profile"' EXIT
trap 'exit 0' INT TERM
for i in $(seq 50); do python3 -c "import urllib.request; urllib.request.urlopen('http://127.0.0.1:$port/')" 2>/dev/null && break; sleep 0.2; done
chromium --headless=new $sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update \
  --disable-sync --remote-debugging-port=9222 --remote-allow-origins='*' --user-data-dir="$profile" "http://127.0.0.1:$port/" &
browser=$!
wait $browser
