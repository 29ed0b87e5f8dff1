#!/bin/sh
# Runs the built tests under Mono from their own folder, beside the program's files, so that
# Application.StartupPath is the program's folder; Documents is a fresh folder for each run. The
# zone has an offset from UTC, so that local and UTC times can't pass for each other.
set -e
cd "$(dirname "$0")/WiFi_TH.Tests/bin/Debug/net48"
HOME="$(mktemp -d)" TZ=Europe/Berlin MONO_IOMAP=all xvfb-run -a mono xunit.console.exe WiFi_TH.Tests.dll -noappdomain "$@"
