# Starts the stand-ins on loopback (sourced by test.sh and example/run.sh); they stop when the script exits.
mkdir -p .run
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT

wait_port() {
    for _ in $(seq 100); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "nothing listens on port $1" >&2
    return 1
}

# SQL Server stand-in on port 14330, loading the T-SQL files given
start_sql() {
    dotnet build stubs/SqlServer -o .run/sqlserver -v q -nologo
    dotnet .run/sqlserver/SqlServer.dll 14330 "$@" > .run/sqlserver.log 2>&1 &
    pids+=($!)
    wait_port 14330
}

# Azure Blob storage: Azurite on port 10000
start_azurite() {
    [ -x node_modules/.bin/azurite-blob ] || npm ci --no-audit --no-fund
    node_modules/.bin/azurite-blob --silent --inMemoryPersistence --skipApiVersionCheck --blobHost 127.0.0.1 --blobPort 10000 > .run/azurite.log 2>&1 &
    pids+=($!)
    wait_port 10000
}

# SMTP server (port 25) and SendGrid's API (HTTPS proxy on port 8025), with TLS from a local CA;
# messages are kept in .run/mail; the callers' environment goes in MAIL_ENV
start_mail() {
    rm -rf .run/mail
    dotnet build stubs/Mail -o .run/mailhost -v q -nologo
    dotnet .run/mailhost/Mail.dll .run/mail backend@localhost secreto 8025 SG.prueba > .run/mail.log 2>&1 &
    pids+=($!)
    wait_port 25
    wait_port 8025
    cat /etc/ssl/certs/ca-certificates.crt .run/mail/ca.pem > .run/ca-bundle.pem
    MAIL_ENV=(MAIL_DIR="$PWD/.run/mail" SSL_CERT_FILE="$PWD/.run/ca-bundle.pem" HTTPS_PROXY=http://127.0.0.1:8025 NO_PROXY=localhost,127.0.0.1)
}
