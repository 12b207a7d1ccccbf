#!/usr/bin/env bash
# Builds the program if needed and starts the killfeed window under Mono.
# The stand-in netsh (stubs/netsh) comes first on PATH; the ECHelper needs an English UI.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/BrideRen/BrideRen.csproj -nologo -v q -clp:ErrorsOnly
export PATH="$PWD/stubs/netsh:$PATH" LANG=en_US.UTF-8 MONO_IOMAP=all
exec mono src/BrideRen/bin/Debug/net48/BrideRen.exe "$@" | grep --line-buffered -v '^SendMessage ('
