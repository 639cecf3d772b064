#!/usr/bin/env bash
# Starts the Norrira server stand-in (stubs/NorriraServer) and the monitor Norrira.exe together.
# Options go to the stand-in, e.g. ./start.sh --TokenMinutes 1 --ReleaseVersion 2.0.0
# NORRIRA_PORT sets the stand-in's port (5080); NORRIRA_NO_SERVER=1 starts the monitor alone.
set -eu
cd "$(dirname "$0")"
port=${NORRIRA_PORT:-5080}
base="http://127.0.0.1:$port"
dotnet build Norrira.Win.Monitor/Norrira.Win.Monitor.csproj -nologo -v q
dotnet build stubs/NorriraServer/NorriraServer.csproj -nologo -v q

# Points Norrira.ini at the stand-in where a value is not yet set. [User_Installer] is the
# program's own way to hand values to a user section that is still empty.
ini=Norrira.Win.Monitor/bin/Debug/net48/Norrira.ini
ini_default() {
  touch "$ini"
  awk -v section="[$1]" -v key="$2" -v value="$3" '
    { line[NR] = $0; text = $0; sub(/\r$/, "", text)
      if (text ~ /^\[.*\]$/) inside = (text == section)
      if (text == section) at = NR
      if (inside && index(text, key "=") == 1) found = 1 }
    END { for (i = 1; i <= NR; i++) { print line[i]; if (!found && i == at) print key "=" value }
          if (!found && !at) { print section; print key "=" value } }' "$ini" > "$ini.tmp"
  mv "$ini.tmp" "$ini"
}
ini_default Config WebApiUrl "$base/norriraapi/Norrira/Api/v1/"
ini_default Config WebSiteUrl "$base/norriraqueue/queue-lite/"
ini_default Config MonitorReleaseUrl "$base/NorriraWeb/download/monitor-release"
ini_default User_Installer WebSocketUrl "ws://127.0.0.1:$port/ws/monitor"
ini_default User_Installer WebSocketSecret stub-secret

# Mono keeps HKEY_CURRENT_USER as folders; the Run key must exist for the autostart entry.
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"

if [ -z "${NORRIRA_NO_SERVER:-}" ]; then
  dotnet run --no-build --project stubs/NorriraServer -- --urls "$base" "$@" &
  server=$!
  trap 'kill $server 2>/dev/null' EXIT
  for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
  echo "Anmeldung im Login-Dialog: Client-ID monitor-1, Benutzername demo, Passwort demo (Vorgaben der Stand-in)"
fi

export MONO_IOMAP=all
exe=Norrira.Win.Monitor/bin/Debug/net48/Norrira.exe
if [ -n "${DISPLAY:-}" ]; then
  mono "$exe"
else
  xvfb-run -a mono "$exe"
fi
