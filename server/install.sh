#!/usr/bin/env bash
# Installs this server folder on this machine, as the CALLEDOR installer would: Mono's registry gets
# HKLM\SOFTWARE\AlmeZo\TVCS (HomeDirectory = this folder, Language, WebAddress, WebSiteSecurityLevel)
# and SystemConfiguration.xml gets m_strTMS_InstallPath; timezones.sh seeds the Windows Time Zones key. Mono's machine registry is MONO_REGISTRY_PATH,
# else /etc/mono/registry. Needs the build (ConfigUpdateTool).
set -euo pipefail
server=$(cd "$(dirname "$0")" && pwd)
key="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/almezo/tvcs"
mkdir -p "$key"
cat > "$key/values.xml" <<XML
<values>
<value name="HomeDirectory" type="string">$server</value>
<value name="Language" type="string">en_US</value>
<value name="WebAddress" type="string">127.0.0.1</value>
<value name="WebSiteSecurityLevel" type="string">1</value>
</values>
XML
mono "$server/../009_ConfigUpdateTool/bin/Debug/net48/ConfigUpdateTool.exe" -f "$server/SystemConfiguration.xml" \
  -x "/SystemConfiguration/Parameter[@Name='m_strTMS_InstallPath']/@Value" -v "$server/"
mkdir -p "$server/WebUI/exports/OutputReports" "$server/WebUI/exports/Templates/Custom"
bash "$server/timezones.sh"
echo "installed $server"
