#!/bin/bash
# Builds the stand-ins and payload under stubs/, the installer and its tests, then runs the tests
set -e
cd "$(dirname "$0")"
[ -x stubs/pwsh/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path stubs/pwsh
gcc -shared -fPIC -o stubs/system/libmsi.dll.so stubs/msi.c $(pkg-config --cflags --libs libmsi-1.0)
mcs -out:stubs/system/msiexec.exe stubs/msiexec.cs
mcs -out:stubs/HazeLauncher.exe stubs/HazeLauncher.cs
(cd stubs && wixl -o payload/HazeRecomp.msi HazeRecomp.wxs)
dotnet build tests
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
cd stubs/system
HOME=$(mktemp -d) LD_LIBRARY_PATH=$PWD PATH=$PWD/../pwsh:$PATH xvfb-run -a mono "$runner" ../../tests/bin/Debug/net48/HazeRecompInstaller.Tests.dll -noappdomain
