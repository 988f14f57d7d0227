#!/bin/sh
# Stand-in for mt.exe (a Windows binary) in Linux builds of the app: copies the generated manifest to -out:.
src=""; out=""
while [ $# -gt 0 ]; do
  case "$1" in
    -manifest) shift; [ -z "$src" ] && src="$1" ;;
    -out:*) out="${1#-out:}" ;;
  esac
  shift
done
cp "$src" "$out"
