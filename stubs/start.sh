#!/usr/bin/env bash
# Builds the program and the stand-ins, then starts RVWheelSetup.exe under Mono with them, passing
# its arguments on. The device file is RVWHEEL_DEVICES, stubs/devices.txt by default.
set -e
here=$(cd "$(dirname "$0")/.." && pwd)
make -s -C "$here/stubs"
dotnet build "$here/RVWheelSetup.csproj" -nologo -v q >&2
export LD_LIBRARY_PATH="$here/stubs/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export RVWHEEL_DEVICES="${RVWHEEL_DEVICES:-$here/stubs/devices.txt}"
exec mono "$here/bin/Debug/net48/RVWheelSetup.exe" "$@"
