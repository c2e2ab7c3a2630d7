#!/usr/bin/env bash
# Builds, starts the example host (start.sh, which installs what is missing) on a free loopback port,
# runs the tests against it and stops it by the process id it started.
set -euo pipefail
cd "$(dirname "$0")"
PORT=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
export CKEDITOR_HOST_URL="http://127.0.0.1:$PORT"
./start.sh "$PORT" > host.log 2>&1 &
HOST=$!
trap 'kill $HOST 2>/dev/null; wait $HOST 2>/dev/null || true' EXIT
until python3 -c "import urllib.request; urllib.request.urlopen('$CKEDITOR_HOST_URL/default.aspx', timeout=120)" 2>/dev/null; do
    if ! kill -0 $HOST 2>/dev/null; then
        cat host.log
        exit 1
    fi
    sleep 2
done
export MONO_IOMAP=all
dotnet test tests/CKEditorForSharePoint.Tests
