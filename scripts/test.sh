#!/bin/bash
# The README's test command: installs what is missing, starts PostgreSQL with db/ applied, builds and runs the tests.
set -e -o pipefail
source "$(dirname "$0")/env.sh"
export DRATEVIO_DB=${DRATEVIO_TEST_DB:-dratevio_test}
bash "$ROOT/scripts/install.sh"
bash "$ROOT/scripts/db.sh" fresh
bash "$ROOT/scripts/certificado.sh"
cd "$ROOT"
dotnet build DrateVioVirtual.sln -nologo -v q
bash "$ROOT/scripts/host.sh"
export DOTNET_CLI_UI_LANGUAGE=en
dotnet test DrateVioVirtual.sln --no-build -nologo | tee /tmp/dratevio-test-$DRATEVIO_PGPORT.log
# the totals as one plain line
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\), Skipped: *\([0-9]*\).*/\2 passed, \1 failed, \3 skipped/p' /tmp/dratevio-test-$DRATEVIO_PGPORT.log
