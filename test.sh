#!/usr/bin/env bash
# Runs the tests.
set -euo pipefail
cd "$(dirname "$0")"

dotnet test tests/ADImporter.Tests
