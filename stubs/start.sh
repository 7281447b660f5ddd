#!/usr/bin/env bash
# Starts AutoUpdate.exe as a user finds it: in an app folder beside an older build of the stand-in app
# (App.cs), downloading from stubs/codeload.py, whose ROOT holds the newer build. Usage: stubs/start.sh [DIR]
# (DIR: where the app folder DIR/app and the archive root DIR/root are laid out; a new temporary one by default).
# tests/run.sh sources this file for build, layout, serve and update.
STUBS=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
EXE=$STUBS/../src/bin/Debug/AutoUpdate.exe

build() {
    xbuild /nologo /verbosity:quiet "$STUBS/../src/AutoUpdate.csproj" || return 1
    mkdir -p "$STUBS/bin"
    mcs -out:"$STUBS/bin/old.exe" "$STUBS/App.cs" && mcs -define:NEW -out:"$STUBS/bin/new.exe" "$STUBS/App.cs" &&
        mcs -define:NOMARK -out:"$STUBS/bin/nomark.exe" "$STUBS/App.cs"
}

# layout APP ROOT: APP holds AutoUpdate.exe and the old demo.exe; ROOT/norvira/demo the new one, a data file and AutoUpdate.exe.
layout() {
    mkdir -p "$1" "$2/norvira/demo/data"
    cp "$EXE" "$1/" && cp "$STUBS/bin/old.exe" "$1/demo.exe"
    cp "$EXE" "$2/norvira/demo/" && cp "$STUBS/bin/new.exe" "$2/norvira/demo/demo.exe"
    echo "release notes" > "$2/norvira/demo/data/notes.txt"
}

# serve ROOT [ARGS]: starts codeload.py on a free loopback port, sets PORT and STUB (its pid).
serve() {
    PORT=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
    python3 "$STUBS/codeload.py" "$1" "$PORT" "${@:2}" 2>>"$1/requests.log" &
    STUB=$!
    for i in $(seq 50); do (echo > "/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && return; sleep 0.1; done
}

# update APP: runs the updater in APP against the stub.
update() {
    cd "$1" && CODELOAD_URL=${CODELOAD_URL:-http://127.0.0.1:$PORT} MONO_IOMAP=all exec mono AutoUpdate.exe
}

if [ "${BASH_SOURCE[0]}" = "$0" ]; then
    DIR=${1:-$(mktemp -d)}
    build || exit 1
    layout "$DIR/app" "$DIR/root"
    serve "$DIR/root"
    echo "app folder: $DIR/app"
    (update "$DIR/app")
    kill "$STUB"
fi
