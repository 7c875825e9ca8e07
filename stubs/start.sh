#!/usr/bin/env bash
# Installs and starts what the program and its tests need on this machine, as root:
# MariaDB (database and user of allelor:db:url), the S3 stand-in and the SMTP stand-in.
# Settings come from app/appsettings.json. Safe to run again: what already runs is left alone.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
settings="$here/../app/appsettings.json"
setting() { node -e "console.log(require(process.argv[1]).allelor.$1)" "$settings"; }

missing=""
command -v mariadbd >/dev/null || missing="$missing mariadb-server"
command -v openssl >/dev/null || missing="$missing openssl"
command -v update-ca-certificates >/dev/null || missing="$missing ca-certificates"
command -v node >/dev/null || missing="$missing nodejs npm"
if [ -n "$missing" ]; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

wait_port() {
	for _ in $(seq 60); do
		(exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
		sleep 0.5
	done
	echo "stubs: nothing answers on port $1" >&2
	return 1
}

# MariaDB
if ! mariadb-admin ping --silent >/dev/null 2>&1; then
	mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
	(mariadbd-safe --user=mysql >/dev/null 2>&1 &)
	for _ in $(seq 60); do mariadb-admin ping --silent >/dev/null 2>&1 && break; sleep 0.5; done
fi
url=$(setting db.url)
field() { echo "$url" | tr ';' '\n' | sed -n "s/^$1=//Ip"; }
db=$(field Database); user=$(field 'User ID'); password=$(field Password)
mariadb -e "CREATE DATABASE IF NOT EXISTS \`$db\`;
	CREATE USER IF NOT EXISTS '$user'@'localhost' IDENTIFIED BY '$password';
	CREATE USER IF NOT EXISTS '$user'@'127.0.0.1' IDENTIFIED BY '$password';
	GRANT ALL ON \`$db\`.* TO '$user'@'localhost';
	GRANT ALL ON \`$db\`.* TO '$user'@'127.0.0.1';"

# SMTP certificate for the configured host, trusted on this machine
host=$(setting email.host)
mkdir -p "$here/smtp/cert"
if [ ! -f "$here/smtp/cert/cert.pem" ]; then
	openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=$host" \
		-addext "subjectAltName=IP:127.0.0.1,DNS:localhost,DNS:$host" \
		-keyout "$here/smtp/cert/key.pem" -out "$here/smtp/cert/cert.pem" 2>/dev/null
fi
cp "$here/smtp/cert/cert.pem" /usr/local/share/ca-certificates/allelor-smtp-stub.crt
update-ca-certificates >/dev/null 2>&1

# S3 and SMTP stand-ins
for stub in s3 smtp; do
	[ -d "$here/$stub/node_modules" ] || (cd "$here/$stub" && npm ci --silent --no-audit --no-fund)
done
s3port=$(setting storage.s3.url | sed 's/.*://')
smtpport=$(setting email.port)
if ! (exec 3<>"/dev/tcp/127.0.0.1/$s3port") 2>/dev/null; then
	(node "$here/s3/server.js" "$settings" >"$here/s3/server.log" 2>&1 &)
fi
if ! (exec 3<>"/dev/tcp/127.0.0.1/$smtpport") 2>/dev/null; then
	(node "$here/smtp/server.js" "$settings" >"$here/smtp/server.log" 2>&1 &)
fi
wait_port "$s3port"
wait_port "$smtpport"
echo "stubs: MariaDB, S3 on $s3port and SMTP on $smtpport are running"
