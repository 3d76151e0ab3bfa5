# The servers the app talks to, on this machine, and the settings that point the app at them.
# Source it (". stubs/servers.sh"): it installs what is missing, starts what is not running
# (MariaDB with db/schema.sql, the SMTP stand-in on 587 with STARTTLS, the HTTPS stand-in on
# 443) and exports the QRXPRESS_* settings that Internal.Assets.Loader.Git returns.
QRXPRESS_ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
export QRXPRESS_SERVERS=${QRXPRESS_SERVERS:-/tmp/qrxpress-servers}
export QRXPRESS_DB="Server=127.0.0.1;Port=3306;Database=qrxpress;Uid=qrxpress;Pwd=qrxpress;SslMode=Disabled;AllowPublicKeyRetrieval=True"
export QRXPRESS_HOST=localhost
export QRXPRESS_MAIL_DOMAIN=localhost
export QRXPRESS_MAIL=qrxpress@localhost
export QRXPRESS_MAIL_PASSWORD=stand-in
export QRXPRESS_VERSION_FILE=localhost/version

qrxpress_servers() {
    local dir=$QRXPRESS_SERVERS
    mkdir -p "$dir/www" "$dir/mail/tmp" "$dir/mail/new" "$dir/mail/cur"
    if ! command -v mariadbd >/dev/null || ! /usr/bin/python3 -c "import aiosmtpd" 2>/dev/null; then
        apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server python3-aiosmtpd openssl ca-certificates >/dev/null
    fi
    grep -q "smtp.localhost" /etc/hosts || echo "127.0.0.1 smtp.localhost" >> /etc/hosts
    if [ ! -f "$dir/key.pem" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
            -addext "subjectAltName=DNS:localhost,DNS:smtp.localhost,IP:127.0.0.1" \
            -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
        cp "$dir/cert.pem" /usr/local/share/ca-certificates/qrxpress-stand-in.crt
        update-ca-certificates >/dev/null 2>&1
    fi
    [ -f "$dir/www/version.txt" ] || printf '1.0' > "$dir/www/version.txt"
    if ! mariadb-admin --socket="$dir/mysql.sock" ping >/dev/null 2>&1; then
        [ -d "$dir/mysql/mysql" ] || mariadb-install-db --user=root --datadir="$dir/mysql" >/dev/null 2>&1
        (mariadbd --user=root --datadir="$dir/mysql" --socket="$dir/mysql.sock" --bind-address=127.0.0.1 --port=3306 \
            --pid-file="$dir/mysql.pid" --log-error="$dir/mysql.log" >/dev/null 2>&1 &)
        for _ in $(seq 60); do mariadb-admin --socket="$dir/mysql.sock" ping >/dev/null 2>&1 && break; sleep 0.5; done
    fi
    mariadb --socket="$dir/mysql.sock" -e "CREATE DATABASE IF NOT EXISTS qrxpress; CREATE USER IF NOT EXISTS 'qrxpress'@'127.0.0.1' IDENTIFIED BY 'qrxpress'; GRANT ALL ON \`qrxpress%\`.* TO 'qrxpress'@'127.0.0.1';"
    mariadb --socket="$dir/mysql.sock" qrxpress < "$QRXPRESS_ROOT/db/schema.sql"
    if ! (exec 3<>/dev/tcp/127.0.0.1/587) 2>/dev/null; then
        (cd "$dir" && /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:587 --tlscert "$dir/cert.pem" --tlskey "$dir/key.pem" \
            -c aiosmtpd.handlers.Mailbox "$dir/mail" >"$dir/smtp.log" 2>&1 &)
    fi
    if ! (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then
        (/usr/bin/python3 "$QRXPRESS_ROOT/stubs/https.py" "$dir/www" "$dir/cert.pem" "$dir/key.pem" >"$dir/https.log" 2>&1 &)
    fi
    for port in 587 443; do
        for _ in $(seq 40); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.25; done
    done
}
qrxpress_servers
