#!/usr/bin/env bash
# Installs this server folder on this machine, as the CALLEDOR installer would: Mono's registry gets
# HKLM\SOFTWARE\AlmeZo\TVCS (HomeDirectory = this folder, Language, WebAddress, WebSiteSecurityLevel, the tools'
# database SQLServer = the console's SQL Server stand-in, DBName, SQLWinAccount 0), the Widget Framework's tmwf.db is made,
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
<value name="SQLServer" type="string">127.0.0.1,$(grep -o 'Data Source=127.0.0.1,[0-9]*' "$server/WebUI/WebApp/Web.Config" | cut -d, -f2)</value>
<value name="DBName" type="string">CALLEDOR</value>
<value name="SQLWinAccount" type="string">0</value>
</values>
XML
mono "$server/../009_ConfigUpdateTool/bin/Debug/net48/ConfigUpdateTool.exe" -f "$server/SystemConfiguration.xml" \
  -x "/SystemConfiguration/Parameter[@Name='m_strTMS_InstallPath']/@Value" -v "$server/"
mkdir -p "$server/WebUI/exports/OutputReports" "$server/WebUI/exports/Templates/Custom"
sqlite="$server/WebUI/WebApp/widget/repository/db/sqlite"
rm -f "$sqlite/tmwf.db"
python3 -c 'import sqlite3, sys; db = sqlite3.connect(sys.argv[1]); db.executescript(open(sys.argv[2]).read()); db.commit()' "$sqlite/tmwf.db" "$sqlite/tmwf.sql"
bash "$server/timezones.sh"
echo "installed $server"
