#!/usr/bin/env bash
# Builds the stand-ins for msiexec.exe and rustdesk.exe into stubs/bin.
set -e
cd "$(dirname "$0")"
mkdir -p bin
mcs -nologo -out:bin/msiexec.exe msiexec.cs
mcs -nologo -out:bin/rustdesk.exe rustdesk.cs
