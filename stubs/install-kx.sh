#!/bin/sh
# Stand-in for the viewer's installer. Usage: install-kx.sh FOLDER VERSION NAME...
# Puts the viewer stand-in and the content folders NAME (ORADM, PLSQL, SS, DB2) into FOLDER and
# registers each NAME under LocalMachine's App Paths\KXPert.exe with its Path and Version.
set -e
mkdir -p "$1"
dir=$(cd "$1" && pwd)
version=$2
shift 2
cp "$(dirname "$0")/KXpert.exe" "$dir/"
for name in "$@"; do
  mkdir -p "$dir/$name"
  csharp -e "var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"Software\Microsoft\Windows\CurrentVersion\App Paths\KXPert.exe\\$name\"); k.SetValue(\"Path\", \"$dir\"); k.SetValue(\"Version\", \"$version\"); k.Close();"
done
