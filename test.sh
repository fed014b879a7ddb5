#!/usr/bin/env bash
# The one command: installs what is missing, builds DRAROLIO.sln, starts the services and
# stand-ins that the tests use, runs the tests and the example, and stops what it started.
# Arguments go to dotnet test (for example --filter FullyQualifiedName~Mailing).
set -uo pipefail
cd "$(dirname "$0")"
ROOT="$PWD"
RUN="$ROOT/.run"
mkdir -p "$RUN"

PIDS=()
stop_all() {
    for pid in "${PIDS[@]}"; do kill "$pid" 2>/dev/null; done
    wait 2>/dev/null
}
trap stop_all EXIT

# --- what the machine lacks -------------------------------------------------------------
missing=()
command -v mono >/dev/null || missing+=(mono-complete)
[ -e /usr/lib/libgdiplus.so ] || [ -e /usr/lib/libgdiplus.so.0 ] || missing+=(libgdiplus)
command -v openssl >/dev/null || missing+=(openssl)
command -v redis-server >/dev/null || missing+=(redis-server)
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null || exit 1
fi

# --- a certificate for localhost, trusted by the system and by Mono -------------------------
# Some clients insist on https (sign-in authorities, gateways on port 443): the stand-in serves
# https://localhost with this certificate, and nothing else is trusted beyond it.
CERT="$RUN/localhost"
if [ ! -e "$CERT.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -keyout "$CERT.key" -out "$CERT.crt" 2>/dev/null &&
    openssl pkcs12 -export -in "$CERT.crt" -inkey "$CERT.key" -out "$CERT.pfx" -passout pass:localhost || exit 1
fi
if ! cmp -s "$CERT.crt" /usr/local/share/ca-certificates/drarolio-localhost.crt; then
    cp "$CERT.crt" /usr/local/share/ca-certificates/drarolio-localhost.crt
    update-ca-certificates >/dev/null 2>&1
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1
fi

# --- build ------------------------------------------------------------------------------
dotnet build DRAROLIO.sln -nologo -v q -clp:ErrorsOnly || exit 1

# --- services and stand-ins -------------------------------------------------------------
start() { # name command...: runs it in the background, its output in .run/name.log
    local name=$1; shift
    "$@" >"$RUN/$name.log" 2>&1 &
    PIDS+=($!)
}
wait_port() { # host port name
    for _ in $(seq 1 120); do
        (echo >"/dev/tcp/$1/$2") 2>/dev/null && return 0
        sleep 0.5
    done
    echo "$3 did not start; its log:" >&2; tail -20 "$RUN/$3.log" >&2; exit 1
}

start redis redis-server --port 6379 --bind 127.0.0.1 --save "" --appendonly no
wait_port 127.0.0.1 6379 redis

AZURITE="$RUN/azurite/node_modules/.bin/azurite"
[ -x "$AZURITE" ] || npm install --prefix "$RUN/azurite" --no-audit --no-fund --loglevel=error azurite@3.35.0 >/dev/null || exit 1
start azurite "$AZURITE" --inMemoryPersistence --disableTelemetry --skipApiVersionCheck --loose \
    --blobHost 127.0.0.1 --queueHost 127.0.0.1 --tableHost 127.0.0.1
wait_port 127.0.0.1 10002 azurite

PYTHONPATH="$ROOT/stubs/moto" start moto moto_server -H 127.0.0.1 -p 5000 -s -c "$CERT.crt" -k "$CERT.key"
wait_port 127.0.0.1 5000 moto

# The stand-in gateways' own credentials: PlaceToPay login -> secret (and the IVR pair that the code
# carries), AligNet commerce -> signature key, GreenPay merchant -> secret.
export PlaceToPay__Secrets__colegio_p2p=p2p-secreto PlaceToPay__IvrLogin='<IVR_LOGIN_PLACEHOLDER>' \
    PlaceToPay__IvrTranKey='<IVR_TRANKEY_PLACEHOLDER>' AligNet__Commerces__8765=firma-comercio GreenPay__Merchants__comercio_cr=gp-secreto
AzureAd__ClientId=media-app AzureAd__ClientSecret=media-app-secret \
Kestrel__Certificates__Default__Path="$CERT.pfx" Kestrel__Certificates__Default__Password=localhost \
    start webapis dotnet stubs/WebApis/bin/Debug/net10.0/WebApis.dll --urls "http://127.0.0.1:5080;https://localhost:443"
wait_port 127.0.0.1 5080 webapis

start sqlserver dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll tests/DRAROLIO.Core.Tests/Data/Sql 1433
wait_port 127.0.0.1 1433 sqlserver

# --- tests and example ------------------------------------------------------------------
status=0
dotnet test tests/DRAROLIO.Core.Tests/DRAROLIO.Core.Tests.csproj --no-build -nologo "$@" || status=1
mono examples/ListToExcel/bin/Debug/net48/ListToExcel.exe "$RUN/example" || status=1
exit $status
