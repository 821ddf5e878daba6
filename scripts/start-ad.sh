#!/usr/bin/env bash
# Provisions a fresh sample Active Directory domain, CORP.EXAMPLE.TEST, with Samba's domain controller
# in AD_DIR and starts its LDAP service on loopback. Stop it with: kill "$(cat "$AD_DIR/samba.pid")"
set -euo pipefail

AD_DIR=${AD_DIR:-/tmp/adimporter-ad}
AD_ADMIN_PASSWORD=${AD_ADMIN_PASSWORD:-Corp-Admin-2026}
USER_PASSWORD=User-Pass-2026
BASE_DN=DC=corp,DC=example,DC=test

if ! command -v samba >/dev/null || ! command -v ldapsearch >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq samba ldap-utils >/dev/null
fi

if [ -f "$AD_DIR/samba.pid" ]; then
    kill "$(cat "$AD_DIR/samba.pid")" 2>/dev/null || true
    sleep 1
fi
rm -rf "$AD_DIR"
mkdir -p "$AD_DIR"

samba-tool domain provision --realm=CORP.EXAMPLE.TEST --domain=CORP --host-name=dc --server-role=dc \
    --dns-backend=NONE --adminpass="$AD_ADMIN_PASSWORD" --targetdir="$AD_DIR" \
    --option="netbios name=DC" --option="interfaces=lo" --option="bind interfaces only=yes" \
    --option="server services=ldap" --option="pid directory=$AD_DIR" >"$AD_DIR/provision.log" 2>&1

CONF=$AD_DIR/etc/smb.conf
samba-tool user create jdoe "$USER_PASSWORD" --given-name=John --surname=Doe \
    --mail-address=john.doe@corp.example.test --department=Sales -s "$CONF"
samba-tool user create asmith "$USER_PASSWORD" --given-name=Anna --surname=Smith \
    --mail-address=anna.smith@corp.example.test --department=IT -s "$CONF"
samba-tool user disable asmith -s "$CONF"
samba-tool user create nomail "$USER_PASSWORD" --given-name=No --surname=Mail -s "$CONF"

samba -s "$CONF" --option="ldap server require strong auth=no"

BIND=(-x -H ldap://127.0.0.1 -D Administrator@corp.example.test -w "$AD_ADMIN_PASSWORD")
for i in $(seq 60); do
    ldapsearch "${BIND[@]}" -b "$BASE_DN" -s base dn >/dev/null 2>&1 && break
    [ "$i" = 60 ] && { echo "the directory did not answer" >&2; exit 1; }
    sleep 1
done

ldapmodify "${BIND[@]}" >/dev/null <<LDIF
dn: CN=John Doe,CN=Users,$BASE_DN
changetype: modify
replace: employeeID
employeeID: 1001

dn: CN=Anna Smith,CN=Users,$BASE_DN
changetype: modify
replace: employeeID
employeeID: 1002
LDIF
echo "Active Directory CORP.EXAMPLE.TEST is listening on ldap://127.0.0.1 (pid $(cat "$AD_DIR/samba.pid"))"
