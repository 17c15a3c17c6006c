#!/usr/bin/env bash
# Runs bin/MoveGuard.exe through the stand-in on $DISPLAY (make test starts one with xvfb-run).
cd "$(dirname "$0")/.."
title=$(sed -n 's/.*const string TITLE = "\(.*\)";.*/\1/p' src/MoveGuard.cs)
logs=$(mktemp -d)
pass=0 fail=0 pids=()
trap 'kill "${pids[@]}" 2>/dev/null; rm -rf "$logs"' EXIT
check() { if eval "$2"; then echo "ok   $1"; pass=$((pass + 1)); else echo "FAIL $1"; fail=$((fail + 1)); fi; }
exposes() { grep -c 'Expose event' "$logs/$1"; }
window() { sed -n 's/^Outer window is \(0x[0-9a-f]*\).*/\1/p' "$logs/$1"; }
# Waits up to 5 s for the Expose count of $1 to pass $2.
rises() { for _ in $(seq 50); do [ "$(exposes "$1")" -gt "$2" ] && return 0; sleep 0.1; done; return 1; }

mono bin/MoveGuard.exe & mg=$!; pids+=($mg); start=$SECONDS
sleep 1
check "a second copy returns at once" "timeout 5 mono bin/MoveGuard.exe"
check "while the first keeps running" "kill -0 $mg"
sleep $((12 - (SECONDS - start)))
check "no game after 12 s: still running" "kill -0 $mg"

# The decoy is moved aside, so neither window hides the other's redraws.
stubs/game "$title 2" > "$logs/decoy" & pids+=($!); rises decoy 0
xdotool windowmove "$(window decoy)" 300 0
stubs/game "  $title  " > "$logs/game" & pids+=($!); game=$!
rises game 0; sleep 0.2
decoy=$(exposes decoy) n=$(exposes game)
check "the padded game is redrawn once it settles" "rises game $n"
sleep 0.3; n=$(exposes game); sleep 1
check "no further redraw while it stays still" "[ $(exposes game) -eq $n ]"
check "the decoy is not redrawn" "[ $(exposes decoy) -eq $decoy ]"

id=$(window game)
n=$(exposes game); xdotool windowmove "$id" 50 60; sleep 0.1
check "no redraw right after a move" "[ $(exposes game) -eq $n ]"
check "a redraw once it rests" "rises game $n"

xdotool windowunmap "$id"; sleep 2
check "hidden 2 s: still running" "kill -0 $mg"
xdotool windowmap "$id"; sleep 0.2; n=$(exposes game)
check "shown again: redrawn once it settles" "rises game $n"

kill "$game"; sleep 5
check "game closed 5 s ago: still running" "kill -0 $mg"
for _ in $(seq 100); do kill -0 $mg 2>/dev/null || break; sleep 0.1; done
check "game closed 15 s ago: exited" "! kill -0 $mg 2>/dev/null"

echo "$pass passed, $fail failed"
[ "$fail" -eq 0 ]
