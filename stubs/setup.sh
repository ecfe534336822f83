#!/usr/bin/env bash
# Stand-in for the installer's registry step: sets HKLM\Software\EldetoDCMS (Install_Dir,
# MPFileName, errlevel) in Mono's registry, copies the management pack into the install folder
# and makes its exports folder. Usage: stubs/setup.sh <Install_Dir>
set -euo pipefail
dir=$(realpath -m "${1:?usage: stubs/setup.sh <Install_Dir>}")
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$dir/exports"
cp "$here/../InstallMP/Eldeto.DCMS.SSM.xml" "$dir/"
key='HKEY_LOCAL_MACHINE\Software\EldetoDCMS'
csharp -e "Microsoft.Win32.Registry.SetValue(@\"$key\", \"Install_Dir\", @\"$dir\");
Microsoft.Win32.Registry.SetValue(@\"$key\", \"MPFileName\", \"Eldeto.DCMS.SSM.xml\");
Microsoft.Win32.Registry.SetValue(@\"$key\", \"errlevel\", 3);"
echo "Install_Dir=$dir"
