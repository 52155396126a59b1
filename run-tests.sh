#!/usr/bin/env bash
# Builds every project of NasBackup.slnx and runs the xunit tests under Mono.
set -eo pipefail
cd "$(dirname "$0")"
dotnet build NasBackup.slnx -nologo -v q -clp:ErrorsOnly
pkgs=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$pkgs/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export MONO_EVENTLOG_TYPE="local:$PWD/tests/NasBackup.Tests/bin/Debug/eventlog"
set +e
xvfb-run -a mono "$runner" tests/NasBackup.Tests/bin/Debug/NasBackup.Tests.dll -parallel none "$@" | tee /tmp/nasbackup-tests.log
rc=${PIPESTATUS[0]}
set -e
awk '/Total:/ { gsub(",", ""); for (i = 1; i <= NF; i++) { if ($i == "Total:") t = $(i+1); if ($i == "Failed:") f = $(i+1); if ($i == "Errors:") e = $(i+1) } }
     END { if (t != "") printf "%d passed, %d failed\n", t - f - e, f + e }' /tmp/nasbackup-tests.log
exit $rc
