#!/bin/sh
# Stand-in for the installer of the main application, which is not part of this project. It leaves
# what the installer leaves before it runs the launcher: the key SOFTWARE\DorneRix\AkinHyperSearch
# in Mono's registry files, with installPath (this folder, which holds the stand-in Akin.exe) and
# an empty Eval, and the desktop folder. Then it runs the built launcher with FIRSTSET, or with
# FIRSTSET ALL through the machine key when it is given ALL.
# Usage: stubs/install.sh [ALL]
set -e
here=$(cd "$(dirname "$0")" && pwd)
if [ "$1" = ALL ]; then
  hive=${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine
  desktop=${SystemDrive:?set SystemDrive to a folder that stands for the system drive}/Users/Public/Desktop
else
  hive=$HOME/.mono/registry/CurrentUser
  desktop=$HOME/Desktop
fi
mkdir -p "$hive/software/dornerix/akinhypersearch" "$desktop"
cat > "$hive/software/dornerix/akinhypersearch/values.xml" <<XML
<values>
<value name="installPath" type="string">$here/</value>
<value name="Eval" type="string"></value>
</values>
XML
MONO_IOMAP=all exec mono "$here/../src/AkinLaunch/bin/Release/net48/AkinLaunch.exe" FIRSTSET $1
