#!/usr/bin/env bash
# The project's tests, through the real AutoUpdate.exe under Mono: xvfb-run -a tests/run.sh
. "$(dirname "$0")/../stubs/start.sh"
build > /dev/null || exit 1
passed=0 failed=0

# check NAME CONDITION...: counts a test as passed when every condition holds.
check() {
    local name=$1 c; shift
    for c in "$@"; do
        if ! eval "$c"; then echo "FAIL $name: $c"; failed=$((failed + 1)); return; fi
    done
    echo "ok $name"; passed=$((passed + 1))
}

# waitfor CONDITION: waits up to 30 s for it.
waitfor() {
    for i in $(seq 60); do eval "$1" && return 0; sleep 0.5; done
    return 1
}

# fresh: lays out a new app folder and archive root in T.
fresh() {
    T=$(mktemp -d); layout "$T/app" "$T/root"
}

# run: starts the updater in T's app folder (pid UPD).
run() {
    (update "$T/app") & UPD=$!
}

# click: clicks where the button shows until the updater exits, for up to 30 s.
click() {
    waitfor 'W=$(xdotool search --name "^Auto Update$")' || return
    for i in $(seq 30); do
        kill -0 $UPD 2>/dev/null || return
        xdotool mousemove --window $W 278 93 click 1; sleep 1
    done
}

fresh; serve "$T/root"; run
waitfor '[ -d $T/app/updated/demo-main ]'; click
check update 'cmp -s $T/app/demo.exe $STUBS/bin/new.exe' '[ -f $T/app/data/notes.txt ]' '[ ! -e $T/app/AutoUpdate.exe_ ]' \
    '[ ! -d $T/app/updated ]' '! kill -0 $UPD 2>/dev/null' 'waitfor "grep -sqx new $T/app/started.txt"'
kill $STUB

# The download goes through the proxy of data/proxy.txt, with credentials and without; codeload.invalid is reached only so.
for creds in user:pass ""; do
    fresh; serve "$T/root" $creds; mkdir "$T/app/data"
    printf "127.0.0.1:$PORT${creds:+:$creds}" > "$T/app/data/proxy.txt"
    CODELOAD_URL=http://codeload.invalid run
    check "proxy ${creds:-without credentials}" 'waitfor "[ -d $T/app/updated/demo-main ]"'
    kill $UPD $STUB
done

echo "$passed passed, $failed failed"
[ $failed = 0 ]
