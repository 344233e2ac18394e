#!/usr/bin/env bash
# Starts the program with the sample profile (or the options given), built from this checkout.
# The device stand-ins join here as their issues bring them in.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -v q -nologo 002_Technolog/Technolog.csproj >/dev/null
# the older program's stand-in, to which legacy .xml profiles are handed
dotnet build -v q -nologo stubs/Legacy/Legacy.csproj -o 002_Technolog/bin/Debug/net48 >/dev/null
cd 002_Technolog/bin/Debug/net48
MONO_IOMAP=all exec mono TechnologBench.exe "$@"
