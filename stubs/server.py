#!/usr/bin/env python3
"""Stand-in for the download server: fills FOLDER with the two version files, the client zip (the
client stand-in and a CVLauncher.ini that points the installed launcher at this server) and the
built CVLauncher.exe with that same ini, then serves FOLDER on 127.0.0.1 with http.server.
Usage: python3 stubs/server.py FOLDER [PORT]  (build first; PORT defaults to 8000)"""
import functools, http.server, json, os, shutil, sys, zipfile

stubs = os.path.dirname(os.path.abspath(__file__))
folder = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8000
os.makedirs(folder, exist_ok=True)


def version(name, major, minor, revision):
    with open(os.path.join(folder, name), "w") as f:
        json.dump({"master_version": {"major": major, "minor": minor, "revision": revision}}, f)


with open(os.path.join(stubs, "CVLauncher.ini")) as f:
    ini = f.read().replace("127.0.0.1:8000", "127.0.0.1:%d" % port)
with open(os.path.join(folder, "CVLauncher.ini"), "w") as f:
    f.write(ini)
version("launcher_version.json", 0, 0, 4)
version("version.json", 1, 0, 0)
with zipfile.ZipFile(os.path.join(folder, "latest.zip"), "w") as z:
    z.write(os.path.join(stubs, "Caravan", "bin", "Debug", "net48", "Caravan.exe"), "Caravan.exe")
    z.writestr("CVLauncher.ini", ini)
shutil.copy(os.path.join(stubs, "..", "bin", "Debug", "net48", "CVLauncher.exe"), folder)

handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
server = http.server.ThreadingHTTPServer(("127.0.0.1", port), handler)
print("serving %s on 127.0.0.1:%d" % (folder, port), file=sys.stderr, flush=True)
server.serve_forever()
