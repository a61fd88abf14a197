#!/usr/bin/env bash
# Starts GardaTo with Mono (README): builds it if needed, makes the update web server's folder and
# starts the server on 127.0.0.1, writes Debug.Config into the download folder pointing at it, and
# runs the program (under xvfb-run when there is no display). Settings, all optional:
#   WEB_PORT (8765), WEB_RATE (bytes a second; 0 sends at full speed), COLLAR_VERSION (1.5),
#   FIRMWARE_VERSION (2.1.0), APP_VERSION (1.4.2), PROGRAM_VERSION (1.0.0: the running version, so
#   no newer program is offered), FILE_BROWSER (False), WMI_DESCRIPTION (the WMI stand-in's file).
set -euo pipefail
cd "$(dirname "$0")"
source stubs/env.sh
[ -f 004_GardaTo/bin/Debug/net48/GardaTo.exe ] || dotnet build GardaTo.sln
port=${WEB_PORT:-8765}
web=stubs/out/web
python3 stubs/web/packages.py "$web" "$port" "${COLLAR_VERSION:-1.5}" "${FIRMWARE_VERSION:-2.1.0}" \
  "${APP_VERSION:-1.4.2}" "${PROGRAM_VERSION:-1.0.0}" examples/CollarExample/collar-1.5.hex
python3 stubs/web/server.py "$port" "$web" --rate "${WEB_RATE:-0}" &
server=$!
trap 'kill $server' EXIT

# Mono's CommonApplicationData is /usr/share.
home="/usr/share/SelbeLio/SelbeLio Companion App"
mkdir -p "$home"
cat > "$home/Debug.Config" <<CONFIG
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <appSettings>
    <add key="CollarURL" value="http://127.0.0.1:$port/CollarVersion.txt"/>
    <add key="FirmwareURL" value="http://127.0.0.1:$port/Tek20Version.txt"/>
    <add key="AppURL" value="http://127.0.0.1:$port/ApplicationVersion.txt"/>
    <add key="LodgeURL" value="http://127.0.0.1:$port/LodgeVersion.txt"/>
    <add key="FileBrowser" value="${FILE_BROWSER:-False}"/>
  </appSettings>
</configuration>
CONFIG

export WMI_DESCRIPTION=${WMI_DESCRIPTION:-$PWD/stubs/out/wmi.txt}
if [ -n "${DISPLAY:-}" ]; then
  mono 004_GardaTo/bin/Debug/net48/GardaTo.exe
else
  xvfb-run -a mono 004_GardaTo/bin/Debug/net48/GardaTo.exe
fi
