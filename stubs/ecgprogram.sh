#!/bin/sh
# Stand-in for the ECG program, a host program that can't be had here: prints the patient it was
# given (name number gender birthdate loggedInUserName referringPhys), then runs until it is stopped.
echo "ECG program: patient $*"
while sleep 1; do :; done
