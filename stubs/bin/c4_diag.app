#!/usr/bin/env python3
"""Stand-in for the C4 device tool c4_diag, working on the simulated devices of c4-device.

    c4_diag.app -p PORT -c COMMAND [ARGS...]

PORT is /dev/tty.NAME; the device is the folder NAME in $C4_DEVICES (default /tmp/c4-devices).
Device paths (/priv/serial_no) are in the device's fs/ folder, local files are relative to the
working folder. Each command is appended to the device's /log/diag.log. Exits 1 when the device
is not plugged or the command fails.
"""
import os
import shutil
import sys
import xml.etree.ElementTree as ET


def fail(message):
    print("ERROR: " + message)
    sys.exit(1)


def version_line(dev):
    with open(os.path.join(dev, "version")) as f:
        version = f.read().strip()
    pkgid = 0
    for part in version.split("."):
        pkgid = pkgid << 8 | int(part)
    return "%s (pkgid 0x%08x)" % (version, pkgid)


def copy_file(source, target):
    os.makedirs(os.path.dirname(target), exist_ok=True)
    shutil.copyfile(source, target)


def main(args):
    if "-p" not in args or "-c" not in args:
        fail("usage: c4_diag.app -p PORT -c COMMAND [ARGS...]")
    port = args[args.index("-p") + 1]
    command = args[args.index("-c") + 1:]
    name = os.path.basename(port)[len("tty."):]
    dev = os.path.join(os.environ.get("C4_DEVICES", "/tmp/c4-devices"), name)
    if not os.path.exists(port) or not os.path.isfile(os.path.join(dev, "version")):
        fail("no device on " + port)

    def device_path(path):
        return os.path.join(dev, "fs", path.lstrip("/"))

    os.makedirs(device_path("/log"), exist_ok=True)
    with open(device_path("/log/diag.log"), "a") as log:
        log.write(" ".join(command) + "\n")

    if command[:1] == ["send_diag_cmd"]:
        command = command[1:]
    verb, rest = (command[0], command[1:]) if command else ("", [])
    if verb == "ping":
        print("ping OK")
    elif verb in ("version", "reset_wait_version"):
        print(version_line(dev))
    elif verb == "fs_rmdir" and len(rest) == 1 and os.path.isdir(device_path(rest[0])):
        shutil.rmtree(device_path(rest[0]))
    elif verb == "fs_rmfile" and len(rest) == 1 and os.path.isfile(device_path(rest[0])):
        os.remove(device_path(rest[0]))
    elif verb == "fs_read" and len(rest) == 2 and os.path.isfile(device_path(rest[0])):
        shutil.copyfile(device_path(rest[0]), rest[1])
    elif verb == "fs_write" and len(rest) == 2 and os.path.isfile(rest[0]):
        copy_file(rest[0], device_path(rest[1]))
    elif verb == "nv_load_default" and not rest:
        shutil.rmtree(device_path("/nv"), ignore_errors=True)
        os.makedirs(device_path("/nv"))
    elif verb == "set_oprt_mode" and len(rest) == 1:
        with open(os.path.join(dev, "oprt_mode"), "w") as f:
            f.write(rest[0] + "\n")
    elif verb in ("swupdate", "swupdate_with_provision") and len(rest) == 1:
        try:
            sections = ET.parse(rest[0]).getroot().findall("section")
            with open("pkgid.txt") as f:
                pkgid = int(f.readline().strip(), 16)
        except (OSError, ET.ParseError, ValueError) as e:
            fail("cannot update: %s" % e)
        for section in sections:
            print("writing " + section.get("name"))
            print("write complete " + section.get("name"))
        with open(os.path.join(dev, "version"), "w") as f:
            f.write("%d.%d.%d.%d\n" % (pkgid >> 24 & 255, pkgid >> 16 & 255, pkgid >> 8 & 255, pkgid & 255))
    elif verb in ("push_dir", "push_dir_content") and len(rest) == 2 and os.path.isdir(rest[0]):
        target = device_path("/prompts/" + rest[1])
        for folder, _, files in os.walk(rest[0]):
            if verb == "push_dir_content" and folder != rest[0]:
                continue
            for file in sorted(files):
                relative = os.path.relpath(os.path.join(folder, file), rest[0])
                copy_file(os.path.join(folder, file), os.path.join(target, relative))
                print("write complete " + relative)
    elif verb == "nv_write" and len(rest) == 2 and os.path.isfile(rest[0]) and os.path.isfile(rest[1]):
        copy_file(rest[1], device_path("/nv/nv_items.xml"))
    else:
        fail("command failed: " + " ".join(command))


if __name__ == "__main__":
    main(sys.argv[1:])
