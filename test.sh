#!/usr/bin/env bash
# Builds everything (the solution and the native stand-ins) and runs the tests under Mono and Xvfb.
# Extra arguments go to the xunit console, e.g. ./test.sh -method "*Logout*".
set -euo pipefail
cd "$(dirname "$0")"
for library in shell32 user32; do
    gcc -shared -fPIC -O2 -o stubs/Win32/lib$library.so stubs/Win32/$library.c
done
dotnet build PelnoMex.slnx -nologo -v quiet
export MONO_IOMAP=all LD_LIBRARY_PATH="$PWD/stubs/Win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472)
log=$(mktemp)
status=0
# xvfb-run does not wait for its Xvfb to end: a display number of this run's own keeps a run
# that follows at once off a server that is still shutting down.
xvfb-run -a -n $((100 + $$ % 500)) -s "-screen 0 1600x1000x24" mono "$runner/xunit.console.exe" tests/bin/Debug/net48/PelnoMex.Tests.dll \
    -noshadow -noappdomain "$@" 2>&1 | tee "$log" || status=$?
awk -F'[:,]' '/Total:/ { print $2 - $6 - $8 " passed, " $4 + $6 " failed, " $8 " skipped" }' "$log"
exit $status
