#!/usr/bin/env bash
# Stand-in for the program's installer (see README): writes the program's settings where Mono keeps
# the registry, HKLM\SOFTWARE\Tortalia\PelnoMex, with the portal at the given address of this machine.
# Usage: stubs/install-settings.sh http://127.0.0.1:PORT [Logging: true|false] [MessageStyle: list|toast]
#        [HotKeys: ctrl+alt+h] [IsUserAutoUpdate: true|false]
set -eu
portal=${1:?the portal address, such as http://127.0.0.1:5080}
key="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/tortalia/pelnomex"
environment='{"PreferredUrl":"'$portal'","PortalName":"Client Portal","IconUrl":"'$portal'/icon.png",'\
'"HotKeys":"'${4:-ctrl+alt+h}'","Language":"en-US","IsUserAutoUpdate":'${5:-true}',"IsDiagnostics":true,'\
'"DownloadLink":"'$portal'/downloads/ClientPortalSetup.exe","CurrentVersion":"1.1.0.0","CompanyId":1}'
mkdir -p "$key"
cat > "$key/values.xml" <<EOF
<values>
<value name="Environment" type="string">$(printf '%s' "$environment" | sed 's/&/\&amp;/g; s/</\&lt;/g')</value>
<value name="Logging" type="string">${2:-true}</value>
<value name="MessageStyle" type="string">${3:-list}</value>
</values>
EOF
