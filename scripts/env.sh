# Settings shared by the scripts (sourced). Every value can be overridden from the environment.
export LANG=pt_BR.UTF-8 MONO_IOMAP=all DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
export DRATEVIO_PGPORT=${DRATEVIO_PGPORT:-55432}
export DRATEVIO_PGDATA=${DRATEVIO_PGDATA:-/tmp/dratevio-pg-$DRATEVIO_PGPORT}
export DRATEVIO_DB=${DRATEVIO_DB:-dratevio}
export DRATEVIO_HTTP_PORT=${DRATEVIO_HTTP_PORT:-8080}
export DRATEVIO_FASTCGI_PORT=${DRATEVIO_FASTCGI_PORT:-9000}
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
WEBROOT=$ROOT/001_AvaMobile/src/AvaMobile
