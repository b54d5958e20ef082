#!/usr/bin/env bash
# start.sh - (re)start the vendor server stand-in: runs setup.sh, stops an earlier server from
# <root>/server.pid, starts vendor_server.py in the background (log <root>/server.log) and waits
# until https://install.vendor.example/ answers. Run as root. Root folder: $1, else
# $VENDOR_STANDIN_ROOT, else /tmp/vendor-standin.
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
ROOT="${1:-${VENDOR_STANDIN_ROOT:-/tmp/vendor-standin}}"
mkdir -p "$ROOT"; ROOT="$(cd "$ROOT" && pwd)"

"$HERE/setup.sh" "$ROOT"

if [ -s "$ROOT/server.pid" ]; then
    OLD="$(cat "$ROOT/server.pid")"
    if kill -0 "$OLD" 2>/dev/null && grep -q vendor_server.py "/proc/$OLD/cmdline" 2>/dev/null; then
        kill "$OLD"
        for _ in $(seq 50); do kill -0 "$OLD" 2>/dev/null || break; sleep 0.1; done
    fi
    rm -f "$ROOT/server.pid"
fi

nohup /usr/bin/python3 "$HERE/vendor_server.py" --root "$ROOT" >>"$ROOT/server.log" 2>&1 </dev/null &
echo $! > "$ROOT/server.pid"

for _ in $(seq 50); do
    if curl -s -o /dev/null --max-time 1 --cacert "$ROOT/ca.crt" https://install.vendor.example/; then
        echo "start.sh: vendor stand-in running (pid $(cat "$ROOT/server.pid"), root $ROOT, log $ROOT/server.log)"
        exit 0
    fi
    kill -0 "$(cat "$ROOT/server.pid")" 2>/dev/null || break
    sleep 0.2
done
echo "start.sh: server did not answer; see $ROOT/server.log" >&2
tail -n 20 "$ROOT/server.log" >&2 || true
exit 1
