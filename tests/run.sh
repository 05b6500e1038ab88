#!/usr/bin/env bash
# Builds everything and runs the xunit tests under Mono and Xvfb; ends with "N passed, N failed".
set -o pipefail
cd "$(dirname "$0")/.."
art=${ARTIFACTS:-$PWD/artifacts}
dotnet build tests/Tests.csproj -nologo -v q -p:ArtifactsPath="$art" || exit 1
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
export MONO_IOMAP=all
xvfb-run -a mono "$runner" "$art/bin/Tests/debug/Tests.dll" -noshadow -parallel none "$@" | tee "$art/xunit.out"
rc=$?
sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p' "$art/xunit.out" | tail -1 | {
  read t e f s; t=${t:-0}; e=${e:-1}; f=${f:-0}; s=${s:-0}
  echo "$((t - f - s)) passed, $((f + e)) failed, $s skipped"; }
exit $rc
