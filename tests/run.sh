#!/usr/bin/env bash
# Drives out/windows/AKAPEN.exe as a user runs it, each case in its own copy of out/ and on its own AKAPEN_PORT.
# Needs a display: xvfb-run -a bash tests/run.sh. Prints "N passed, N failed" last.
cd "$(dirname "$0")/.."
work=$(mktemp -d)
passed=0 failed=0

check() { local name=$1; shift; if "$@"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $name"; fi; }
copy() { cp -r out "$work/$1"; dir=$work/$1; }
launch() { AKAPEN_PORT=$1 mono "$dir/windows/AKAPEN.exe" --smoke-test --hold-for-test & pid=$!; }
run() { AKAPEN_PORT=$1 timeout 60 mono "$dir/windows/AKAPEN.exe" --smoke-test; code=$?; }
eventually() { for _ in $(seq 50); do "$@" && return 0; sleep 0.2; done; return 1; }
has_instance() { curl -s --noproxy '*' -m 1 "http://127.0.0.1:$1/api/status" | grep -q '"instanceId":"[^"]'; }
stopped() { ! curl -s --noproxy '*' -m 1 "http://127.0.0.1:$1/" > /dev/null; }
fails_with() { check "$1: exit 1" [ "$code" = 1 ]; check "$1: $2" grep -q "$2" "$dir/windows/.smoke-error.txt"; }

copy smoke; run 8790
check "smoke: exit 0" [ "$code" = 0 ]
check "smoke: page status 200" grep -q '"pageStatus":200' "$dir/windows/.smoke-result.json"
check "smoke: instanceId" grep -q '"instanceId":"[^"]' "$dir/windows/.smoke-result.json"
check "smoke: screenshot is a PNG" [ "$(head -c 4 "$dir/windows/.smoke-ui.png" | tail -c 3)" = PNG ]
check "smoke: server stopped" stopped 8790

copy hold; launch 8791
check "hold: .smoke-ready.txt" eventually [ -f "$dir/windows/.smoke-ready.txt" ]
check "hold: /api/status has an instanceId" has_instance 8791
kill -9 "$pid"; wait "$pid" 2>/dev/null
check "hold: killing the launcher ends its server" eventually stopped 8791

copy killed; launch 8792
eventually [ -f "$dir/windows/.smoke-ready.txt" ]
kill $(pgrep -P "$pid")
wait "$pid"; code=$?
fails_with "server killed" "サーバーが停止しました"

copy other
AKAPEN_PORT=8793 AKAPEN_INSTANCE_ID=other node "$dir/server.mjs" > /dev/null & other=$!
eventually has_instance 8793
run 8793; kill "$other"
fails_with "port taken" "別のAKAPENサーバー"

copy no-server; rm "$dir/server.mjs"; run 8794
fails_with "no server.mjs" "共通ファイル"

copy no-node; rm "$dir/windows/runtime/node.exe"; run 8795
fails_with "no node" "Node.js"

rm -rf "$work"
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
