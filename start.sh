#!/usr/bin/env bash
# Builds the monitor and starts Norrira.exe under Mono (under xvfb-run where there is no display).
set -eu
cd "$(dirname "$0")"
dotnet build 002_NorriraWinMonitor/Norrira.WinMonitor.csproj -nologo -v q
export MONO_IOMAP=all
exe=002_NorriraWinMonitor/bin/Debug/net48/Norrira.exe
if [ -n "${DISPLAY:-}" ]; then
  mono "$exe"
else
  xvfb-run -a mono "$exe"
fi
