#!/bin/sh
# Builds the serial cable stand-in stubs/ptyline.so (see ptyline.c); load it with LD_PRELOAD.
cd "$(dirname "$0")" && gcc -shared -fPIC -O2 -Wall -o ptyline.so ptyline.c -ldl
