#!/usr/bin/env bash
# Active Directory here: Debian's slapd (OpenLDAP) on 127.0.0.1 with the test directory directory.ldif and the
# AD attributes of ad.schema. Bind as CN=admin,DC=corp,DC=local (password calledor) or as a user's DN
# (password calledor); anonymous binds read too.
#   bash stubs/ActiveDirectory/slapd.sh start [port] [folder]   # default 3890 and /tmp/calledor-ad; prints the URL
#   bash stubs/ActiveDirectory/slapd.sh stop [folder]           # stops it by its process id
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
cmd="${1:-start}"
if [ "$cmd" = stop ]; then
  dir="${2:-/tmp/calledor-ad}"
  [ -f "$dir/slapd.pid" ] && kill "$(cat "$dir/slapd.pid")" && while [ -f "$dir/slapd.pid" ]; do sleep 0.2; done
  exit 0
fi
port="${2:-3890}"; dir="${3:-/tmp/calledor-ad}"
rm -rf "$dir"; mkdir -p "$dir/db"
cat > "$dir/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include $here/ad.schema
pidfile $dir/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
rootDSE $dir/rootdse.ldif
database mdb
suffix "DC=corp,DC=local"
rootdn "CN=admin,DC=corp,DC=local"
rootpw calledor
directory $dir/db
CONF
printf 'dn:\nconfigurationNamingContext: CN=Configuration,DC=corp,DC=local\n' > "$dir/rootdse.ldif"
slapadd -q -f "$dir/slapd.conf" -l "$here/directory.ldif"
slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:$port/"
echo "ldap://127.0.0.1:$port/DC=corp,DC=local"
