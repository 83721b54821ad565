#!/bin/bash
# Builds everything, then runs every test under Mono, one at a time; ends with "N passed, N failed".
cd "$(dirname "$0")/.." || exit 1
dotnet build Security.slnx -nologo -v q -clp:ErrorsOnly || exit 1
log=$(mktemp)
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
	tests/bin/Debug/net48/Tests.dll -parallel none -noshadow 2>&1 | tee "$log"
status=${PIPESTATUS[0]}
line=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$log" | tail -1)
rm -f "$log"
read -r total errors failed skipped <<<"$(echo "$line" | tr -dc '0-9 ' | tr -s ' ')"
echo "$((${total:-0} - ${errors:-0} - ${failed:-0} - ${skipped:-0})) passed, $((${failed:-0} + ${errors:-0})) failed"
[ -n "$line" ] && exit $status || exit 1
