#!/usr/bin/env bash
# Installs what is missing (Debian's mono-complete), builds, and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi
export MONO_IOMAP=all
dotnet test tests/CKEditorForSharePoint.Tests
