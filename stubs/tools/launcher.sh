#!/bin/sh
# Stand-in for the Windows programs powercfg.exe, reg.exe, auditpol.exe and sc.exe; not Windows.
# The build copies this launcher to bin/ under those four names. It runs the managed stand-in of
# the same name from bin/managed/ under Mono. A managed .exe placed straight on PATH is not
# enough: Mono's UseShellExecute=true path (reg.exe "runas") finds it on PATH but then starts
# "mono reg.exe" with the bare name, which fails unless the current directory holds reg.exe.
exec mono "$(dirname "$0")/managed/$(basename "$0")" "$@"
