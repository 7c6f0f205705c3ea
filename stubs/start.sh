#!/usr/bin/env bash
# Starts the installer on this machine, on the stand-ins, from a package built around the stand-in MSI (see README).
set -e
cd "$(dirname "$0")/.."
bash stubs/build.sh
msi=stubs/rustdesk-1.5.3-x86_64.msi work=/tmp/evlazo
rm -rf "$work/package" && mkdir -p "$work/package" "$work/ProgramFiles"
cp -r src "$work/package/src" && rm -rf "$work/package/src/bin" "$work/package/src/obj"
sed -i "s/Sha256 = \"[0-9a-f]*\"/Sha256 = \"$(sha256sum $msi | cut -d' ' -f1)\"/" "$work/package/src/Release.cs"
dotnet build -nologo -v q "$work/package/src" -o "$work/package/bin"
cp $msi "$work/package/bin/"
PATH="$PWD/stubs/bin:$PATH" ProgramFiles="$work/ProgramFiles" mono "$work/package/bin/EvlaZo.exe"
