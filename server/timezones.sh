#!/usr/bin/env bash
# Seeds Mono's registry with what a Windows host holds under
# HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Time Zones, for the Windows zones of windowsZones.xml:
# one key per zone id whose Std is the standard name this host's Mono reports for that zone
# (TimeZone.CurrentTimeZone.StandardName), which PHPHelper's fallback compares. Mono keeps key names in lower case.
# Mono's machine registry is MONO_REGISTRY_PATH, else /etc/mono/registry. Run by install.sh.
set -euo pipefail
server=$(cd "$(dirname "$0")" && pwd)
zones="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft/windows nt/currentversion/time zones"
grep -o '<mapZone other="[^"]*[A-Z][^"]*" territory="001" type="[^"]*"' "$server/windowsZones.xml" | cut -d'"' -f2,6 |
while IFS='"' read -r id iana; do
  std=$(TZ=$iana csharp -e 'print(System.TimeZone.CurrentTimeZone.StandardName)' 2>/dev/null)
  mkdir -p "$zones/${id,,}"
  printf '<values>\n<value name="Std" type="string">%s</value>\n</values>\n' "$std" > "$zones/${id,,}/values.xml"
done
