#!/usr/bin/env bash
# Starts the sample directory and the cloud API stand-in, runs the tests, and stops what it started.
set -euo pipefail
cd "$(dirname "$0")"

export AD_DIR=${AD_DIR:-/tmp/adimporter-ad}
export CLOUD_API_URL=http://127.0.0.1:5080/api/UserImport
cloud=
stop() {
    kill "$(cat "$AD_DIR/samba.pid" 2>/dev/null)" 2>/dev/null || true
    [ -z "$cloud" ] || kill -- "-$cloud" 2>/dev/null || true
}
trap stop EXIT
scripts/start-ad.sh

dotnet build stubs/CloudApi
setsid dotnet run --no-build --project stubs/CloudApi -- --urls http://127.0.0.1:5080 &
cloud=$!
for i in $(seq 60); do
    (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null && break
    [ "$i" = 60 ] && { echo "the cloud API stand-in did not answer" >&2; exit 1; }
    sleep 1
done

dotnet test tests/ADImporter.Tests
