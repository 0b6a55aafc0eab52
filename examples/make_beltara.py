#!/usr/bin/env python3
"""Packs firmware files into a .beltara archive, or attaches an archive to the tool's exe.

  make_beltara.py OUT.beltara PRODUCT:VERSION:FILE ...   (PRODUCT is the section number)
  make_beltara.py --attach TOOL.exe ARCHIVE.beltara      (appends archive and trailer)
"""
import struct
import sys


def pack(out, specs):
    body = b"BELTARA1" + struct.pack("<i", len(specs))
    for spec in specs:
        product, version, path = spec.split(":", 2)
        data = open(path, "rb").read()
        v = version.encode()
        body += struct.pack("<iB", int(product), 1) + bytes([len(v)]) + v + struct.pack("<i", len(data)) + data
    open(out, "wb").write(body)


def attach(exe, archive):
    data = open(archive, "rb").read()
    with open(exe, "ab") as f:
        f.write(data + ("tekron[%d,beltara]" % len(data)).encode())


if __name__ == "__main__":
    if sys.argv[1] == "--attach":
        attach(sys.argv[2], sys.argv[3])
    else:
        pack(sys.argv[1], sys.argv[2:])
