#!/usr/bin/env bash
# Stand-in for the customer's domain controller: Samba's AD DC from Debian's packages,
# on loopback only, in a throwaway domain EXAMPLE.TEST that this script provisions and seeds
# (OU=Panel; user carol / Carol#123 in it; group Admins with carol as member).
# It installs Samba where missing, starts it and waits until LDAPS (636) answers.
# A second call while it runs does nothing.
set -euo pipefail

DIR="${DC_DIR:-/tmp/security-dc}"
ADMIN_PASS='Panel#Admin1'

listening() { (exec 3<>/dev/tcp/127.0.0.1/636) 2>/dev/null; }
listening && { echo "stand-in DC already answers on 127.0.0.1:636"; exit 0; }

SUDO=""; [ "$(id -u)" -eq 0 ] || SUDO=sudo
if ! command -v samba >/dev/null || ! [ -d /usr/share/samba/setup ]; then
    $SUDO apt-get update -qq
    DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -qq --no-install-recommends samba-ad-dc samba-ad-provision
fi

CONF="$DIR/etc/smb.conf"
if ! [ -f "$CONF" ]; then
    rm -rf "$DIR"
    $SUDO samba-tool domain provision --targetdir="$DIR" --realm=EXAMPLE.TEST --domain=EXAMPLE \
        --server-role=dc --dns-backend=NONE --adminpass="$ADMIN_PASS" --host-name=dc1 \
        --option="interfaces=lo" --option="bind interfaces only=yes" --option="server services=ldap" \
        >"$DIR.log" 2>&1 || { cat "$DIR.log" >&2; exit 1; }
    # the old password stops signing in as soon as it is changed
    $SUDO sed -i 's/^\[global\]$/&\n\told password allowed period = 0/' "$CONF"
    $SUDO samba-tool ou create 'OU=Panel' -s "$CONF"
    $SUDO samba-tool user create carol 'Carol#123' --userou='OU=Panel' -s "$CONF"
    $SUDO samba-tool group add Admins --groupou='OU=Panel' -s "$CONF"
    $SUDO samba-tool group addmembers Admins carol -s "$CONF"
fi

$SUDO samba -s "$CONF"
for _ in $(seq 60); do
    listening && { echo "stand-in DC answers on 127.0.0.1:636"; exit 0; }
    sleep 1
done
echo "stand-in DC did not answer on 127.0.0.1:636" >&2
exit 1
