#!/bin/sh
# Stand-in for the starter program that the viewer starts after its window has closed (the file
# that Program.startFile names, looked up in the working folder). The real starter is another
# program and is not rebuilt here: this one only writes the two arguments it was given, the start
# mode and the user, one a line, to starter-args.txt in the working folder.
printf '%s\n' "$1" "$2" > starter-args.txt
