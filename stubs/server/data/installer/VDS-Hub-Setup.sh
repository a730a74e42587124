#!/bin/sh
# Stand-in for the VDS Hub installer served by the stand-in web service. It installs nothing.
echo "VDS Hub installer stand-in: $*"
