#!/usr/bin/env bash
# Builds both programs and runs the tests under Mono with xunit's console runner.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build AllCalc.sln

runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
work="$(mktemp -d)"
trap 'rm -rf "$work"' EXIT

# The settings file, Updater's logs and the update's temp folder all go to a fresh folder.
export MONO_IOMAP=all XDG_CONFIG_HOME="$work" TMPDIR="$work"
mono "$runner" tests/AllCalc.Tests/bin/Debug/net48/AllCalc.Tests.dll -noshadow
