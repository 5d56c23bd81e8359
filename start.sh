#!/bin/bash
# Starts the installer that build.sh made, with its arguments (--verify-payload), as Windows would: from the stand-in
# system folder (msiexec.exe, WindowsPowerShell), with the msi.dll stand-in and PowerShell 7; under Xvfb if no display.
root=$(cd "$(dirname "$0")" && pwd)
cd "$root/stubs/system"
export LD_LIBRARY_PATH=$PWD PATH=$root/stubs/pwsh:$PATH
[ -n "$DISPLAY" ] || display="xvfb-run -a"
exec $display mono "$root/src/build/windows-installer/bin/Debug/net48/HazeRecompInstaller.exe" "$@"
