#!/usr/bin/env bash
# Stand-in for the Windows sign-in (not a Windows domain): an MIT Kerberos KDC of its own, a realm on
# 127.0.0.1, a signed-in user and the SQL Server service principals, so that SqlClient's integrated
# login (Integrated Security=True, Data Source=.) gets a ticket for MSSQLSvc/localhost.
# Runs the command it is given in that environment, then stops the KDC it started.
# Usage: stubs/kerberos.sh <command> [args...]
set -euo pipefail

if ! command -v krb5kdc >/dev/null || ! command -v kadmin.local >/dev/null || ! command -v kinit >/dev/null; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq krb5-kdc krb5-admin-server krb5-user >/dev/null
fi

dir=$(mktemp -d)
realm=REPLICATION.TEST
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
cat > "$dir/krb5.conf" <<CONF
[libdefaults]
    default_realm = $realm
    rdns = false
    dns_canonicalize_hostname = false
    dns_lookup_kdc = false
    dns_lookup_realm = false
[realms]
    $realm = {
        kdc = 127.0.0.1:$port
    }
[domain_realm]
    localhost = $realm
CONF
cat > "$dir/kdc.conf" <<CONF
[kdcdefaults]
    kdc_listen = 127.0.0.1:$port
    kdc_tcp_listen = 127.0.0.1:$port
[realms]
    $realm = {
        database_name = $dir/principal
        key_stash_file = $dir/stash
        acl_file = $dir/kadm5.acl
    }
CONF
export KRB5_CONFIG="$dir/krb5.conf" KRB5_KDC_PROFILE="$dir/kdc.conf" KRB5CCNAME="FILE:$dir/ccache"

stop() {
  [ -f "$dir/kdc.pid" ] && kill "$(cat "$dir/kdc.pid")" 2>/dev/null || true
  rm -rf "$dir"
}
trap stop EXIT

password=$(python3 -c 'import secrets; print(secrets.token_hex(16))')
kdb5_util create -s -r "$realm" -P "$password" >/dev/null
kadmin.local -q "addprinc -pw $password replication@$realm" >/dev/null 2>&1
kadmin.local -q "addprinc -randkey MSSQLSvc/localhost@$realm" >/dev/null 2>&1
kadmin.local -q "addprinc -randkey MSSQLSvc/localhost:1433@$realm" >/dev/null 2>&1
kadmin.local -q "ktadd -k $dir/user.keytab -norandkey replication@$realm" >/dev/null 2>&1
krb5kdc -P "$dir/kdc.pid"
for _ in $(seq 50); do [ -s "$dir/kdc.pid" ] && break; sleep 0.1; done
kinit -k -t "$dir/user.keytab" "replication@$realm"

status=0
"$@" || status=$?
exit $status
