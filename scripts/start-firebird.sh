#!/usr/bin/env bash
# Installs Debian's Firebird 3 server if it is missing, starts it on 127.0.0.1:3050 and makes sure
# SYSDBA's password is the one the suite uses (WELMEDEX_FIREBIRD_PASSWORD, default masterkey).
# Run as root; needs no systemd.
set -euo pipefail

password="${WELMEDEX_FIREBIRD_PASSWORD:-masterkey}"
port="${WELMEDEX_FIREBIRD_PORT:-3050}"

if ! command -v isql-fb >/dev/null 2>&1; then
    echo "firebird3.0-server shared/firebird/sysdba_password/first_install password $password" | debconf-set-selections
    echo "firebird3.0-server shared/firebird/enabled boolean true" | debconf-set-selections
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq firebird3.0-server >/dev/null
fi

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }

if ! listening; then
    mkdir -p /run/firebird3.0 && chown firebird:firebird /run/firebird3.0
    su -s /bin/sh firebird -c "/usr/sbin/fbguard -daemon -forever"
    for _ in $(seq 1 30); do listening && break; sleep 1; done
fi
listening || { echo "Firebird does not answer on 127.0.0.1:$port" >&2; exit 1; }

probe=/tmp/welmedex-firebird-probe
mkdir -p "$probe" && chmod 777 "$probe" && rm -f "$probe/probe.fdb"
can_login() {
    echo "CREATE DATABASE 'localhost/$port:$probe/probe.fdb' USER 'SYSDBA' PASSWORD '$1'; DROP DATABASE;" \
        | isql-fb -q >/dev/null 2>&1
}
if ! can_login "$password"; then
    # The package sets a random password at install; it is kept in SYSDBA.password.
    current=$(sed -n 's/^ISC_PASSWORD="\{0,1\}\([^"]*\)"\{0,1\}$/\1/p' /etc/firebird/3.0/SYSDBA.password)
    gsec -user SYSDBA -password "$current" -modify SYSDBA -pw "$password"
    sed -i "s/^ISC_PASSWORD=.*/ISC_PASSWORD=\"$password\"/" /etc/firebird/3.0/SYSDBA.password
    can_login "$password" || { echo "SYSDBA cannot sign in with the configured password" >&2; exit 1; }
fi
echo "Firebird is running on 127.0.0.1:$port"
