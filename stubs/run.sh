#!/bin/bash
# Runs COMMAND beside stand-ins for the hosts this machine lacks: a local Kerberos realm for Windows
# sign-in (Debian's krb5-kdc, krb5-admin-server and krb5-user) and the SQL Server stand-in.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/stubs/sqlserver" -nologo -v q > /dev/null
tmp=$(mktemp -d)
export KRB5_CONFIG=$root/stubs/krb5.conf KRB5_KDC_PROFILE=$tmp/kdc.conf KRB5CCNAME=FILE:$tmp/ccache
cat > "$tmp/kdc.conf" <<END
[realms]
	LOCALHOST = {
		database_name = $tmp/principal
		key_stash_file = $tmp/stash
		kdc_listen = 127.0.0.1:18088
		kdc_tcp_listen = 127.0.0.1:18088
	}
END
kdb5_util -r LOCALHOST -P stand-in create -s > /dev/null 2>&1
kadmin.local -r LOCALHOST -q "addprinc -pw stand-in $(id -un)" > /dev/null 2>&1
kadmin.local -r LOCALHOST -q "addprinc -randkey MSSQLSvc/localhost" > /dev/null 2>&1
krb5kdc -n -r LOCALHOST 2> /dev/null & kdc=$!
mono "$root/stubs/sqlserver/bin/Debug/net48/sqlserver.exe" "$root/ApplicationServicesSample/Northwind.sql" & sql=$!
trap 'kill $kdc $sql; rm -rf "$tmp"' EXIT
for i in $(seq 50); do
	echo stand-in | kinit "$(id -un)" > /dev/null 2>&1 && (: < /dev/tcp/127.0.0.1/1433) 2> /dev/null && break
	sleep 0.2
done
"$@"
