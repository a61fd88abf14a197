#!/usr/bin/env python3
"""Writes the update web server's folder (README, "Stand-ins"): the four version files that
Debug.Config points GardaTo at ("Version:x.y.z" then "URL:..."), and the packages they name. The
collar package holds an Intel HEX image that the collar stand-in accepts.

Usage: packages.py FOLDER PORT COLLAR FIRMWARE APP PROGRAM COLLAR_HEX"""
import os
import sys
import zipfile

folder, port, collar, firmware, app, program, collar_hex = sys.argv[1:8]
os.makedirs(folder, exist_ok=True)
url = "http://127.0.0.1:%s/" % port


def package(name, entry, data):
    with zipfile.ZipFile(os.path.join(folder, name), "w") as z:
        z.writestr(entry, data)
    return url + name


def version_file(name, version, link):
    with open(os.path.join(folder, name), "w") as f:
        f.write("Version:%s\nURL:%s\n" % (version, link))


with open(collar_hex) as f:
    version_file("CollarVersion.txt", collar, package("collar-%s.zip" % collar, os.path.basename(collar_hex), f.read()))
# Handheld packages: stored, not compressed, so that their size sets the download's length.
version_file("Tek20Version.txt", firmware, package("tek20-firmware-%s.zip" % firmware, "firmware-%s.bin" % firmware, os.urandom(400000)))
version_file("ApplicationVersion.txt", app, package("tek20-app-%s.zip" % app, "app-%s.bin" % app, os.urandom(400000)))
version_file("LodgeVersion.txt", program, url + "GardaTo-%s.zip" % program)
