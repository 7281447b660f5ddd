#!/usr/bin/env bash
# The project's tests, through the real AutoUpdate.exe under Mono: xvfb-run -a tests/run.sh
. "$(dirname "$0")/../stubs/start.sh"
build > /dev/null || exit 1
# One client holds the display, so that Xvfb never resets (and refuses an updater's connection) between two updaters.
xdotool sleep 600 & HOLD=$!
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

# click [N]: clicks where the button shows until the updater exits, N times at the most (30).
click() {
    waitfor 'W=$(xdotool search --name "^Auto Update$")' || return
    for i in $(seq ${1:-30}); do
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

# Its own exe stays when the archive's differs; the archive's copy lands as AutoUpdate.exe_.
fresh; echo >> "$T/root/norvira/demo/AutoUpdate.exe"; serve "$T/root"; run
waitfor '[ -d $T/app/updated/demo-main ]'; click
check "own exe" 'cmp -s $T/app/AutoUpdate.exe $EXE' 'cmp -s $T/app/AutoUpdate.exe_ $T/root/norvira/demo/AutoUpdate.exe'
kill $STUB

# A failed download (404) extracts nothing and shows no button.
fresh; rm -r "$T/root/norvira"; serve "$T/root"; run
waitfor 'grep -sq " 404 " $T/root/requests.log'; click 3
check "failed download" '! ls -d $T/app/updated/*/ 2>/dev/null' 'kill -0 $UPD'
kill $UPD $STUB

# refused: a message box opens; after Return the updater exits by itself and made no updated/.
# With no window manager the key goes to the window under the pointer, the box's OK button, once the box is placed.
refused() {
    run; waitfor 'OK=$(xdotool search --onlyvisible --name "^OK$")' &&
        waitfor 'xdotool mousemove --window $OK 5 5 key Return 2>/dev/null; ! kill -0 $UPD 2>/dev/null' && [ ! -d $T/app/updated ]
}
check "no target" 'fresh; rm $T/app/demo.exe; refused' 'fresh; cp $STUBS/bin/nomark.exe $T/app/demo.exe; refused'

kill $HOLD
echo "$passed passed, $failed failed"
[ $failed = 0 ]
