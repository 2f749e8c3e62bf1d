#!/bin/sh
# Stand-in for the Dalsavan RFID driver's installer: writes the registry values that
# DalsavanDriverReader checks (Name, ConnectionType, DllName under
# HKEY_LOCAL_MACHINE\SOFTWARE\IxroVex\RFIDDevice, which Mono keeps in files under
# $MONO_REGISTRY_PATH) and the driver DLL file it looks for under \Windows\, which Mono finds
# as a file named "\Windows\<DllName>" in the working directory.
# Usage: MONO_REGISTRY_PATH=DIR sh install-driver.sh [CONNECTION_NUMBER]
set -e
key="${MONO_REGISTRY_PATH:?names the folder of the registry}/LocalMachine/software/ixrovex/rfiddevice"
mkdir -p "$key"
cat > "$key/values.xml" <<VALUES
<values>
<value name="Name" type="string">Dalsavan RFID Driver</value>
<value name="ConnectionType" type="int">${1:-1}</value>
<value name="DllName" type="string">DalsavanRFID.dll</value>
</values>
VALUES
: > '\Windows\DalsavanRFID.dll'
