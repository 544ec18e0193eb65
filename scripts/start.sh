#!/bin/bash
# Starts the web services at http://127.0.0.1:$DRATEVIO_HTTP_PORT/: builds, starts PostgreSQL with db/ applied,
# runs the installer (it writes the encrypted connection into Web.config), then serves the web root with
# mono-fastcgi-server4 behind nginx.
set -e
source "$(dirname "$0")/env.sh"
bash "$ROOT/scripts/install.sh"
bash "$ROOT/scripts/db.sh"
cd "$ROOT"
dotnet build DrateVioVirtual.sln -nologo -v q
# Mono's installutil passes no parameters to the installer (and Mono's InstallContext lower-cases the command
# line), so ProjectInstaller.Install is run from Mono's C# shell with the parameters set as they are
csharp -r:System.Configuration.Install -r:"$WEBROOT/bin/AvaMobile.dll" -e "var i = new DrateVio.AvaMobile.ProjectInstaller();
i.Context = new System.Configuration.Install.InstallContext();
i.Context.Parameters[\"DbHost\"] = \"127.0.0.1\"; i.Context.Parameters[\"DbPort\"] = \"$DRATEVIO_PGPORT\";
i.Context.Parameters[\"DbName\"] = \"$DRATEVIO_DB\"; i.Context.Parameters[\"assemblypath\"] = \"$WEBROOT/bin/AvaMobile.dll\";
i.Install(new System.Collections.Hashtable());"
bash "$ROOT/scripts/host.sh"
echo "DrateVio Virtual web services: http://127.0.0.1:$DRATEVIO_HTTP_PORT/ (logs in /tmp/dratevio-web-$DRATEVIO_HTTP_PORT)"
