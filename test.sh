#!/usr/bin/env bash
# Starts the sample directory, runs the tests, and stops what it started.
set -euo pipefail
cd "$(dirname "$0")"

export AD_DIR=${AD_DIR:-/tmp/adimporter-ad}
trap 'kill "$(cat "$AD_DIR/samba.pid" 2>/dev/null)" 2>/dev/null || true' EXIT
scripts/start-ad.sh

dotnet test tests/ADImporter.Tests
