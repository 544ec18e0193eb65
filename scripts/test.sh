#!/bin/bash
# The README's test command: installs what is missing, starts PostgreSQL with db/ applied, builds and runs the tests.
set -e
source "$(dirname "$0")/env.sh"
export DRATEVIO_DB=${DRATEVIO_TEST_DB:-dratevio_test}
bash "$ROOT/scripts/install.sh"
bash "$ROOT/scripts/db.sh" fresh
cd "$ROOT"
dotnet build DrateVioVirtual.sln -nologo -v q
dotnet test DrateVioVirtual.sln --no-build -nologo
