#!/usr/bin/python3
"""Stand-in for the desktop portal, which is not to be had here.

It owns org.freedesktop.portal.Desktop on the session bus and answers what the app asks of it:
ScreenCast (CreateSession, SelectSources, Start, OpenPipeWireRemote, with a Request object
and its Response signal for each request, a Session object, and the restore token) and
Settings.ReadOne (color-scheme, no preference, and accent-color of org.freedesktop.appearance).
The cast is a real PipeWire stream of the X display: GStreamer's ximagesrc into pipewiresink,
in the PipeWire daemon that OpenPipeWireRemote connects to. With no session manager in that
daemon, the stand-in links each stream that asks for a cast's node to it. There is no picker:
a monitor cast is the whole display, a window cast the active window.

Environment: DISPLAY and XDG_RUNTIME_DIR (PipeWire's socket).
"""
import json
import os
import socket
import subprocess
import time
import uuid

import dbus
import dbus.mainloop.glib
import dbus.service
from gi.repository import GLib

SERVICE = "org.freedesktop.portal.Desktop"
PATH = "/org/freedesktop/portal/desktop"
SCREENCAST = "org.freedesktop.portal.ScreenCast"
SETTINGS = "org.freedesktop.portal.Settings"
REQUEST = "org.freedesktop.portal.Request"
SESSION = "org.freedesktop.portal.Session"
MONITOR, WINDOW = 1, 2
CURSOR_EMBEDDED = 2


def sender_part(sender):
    return sender.lstrip(":").replace(".", "_")


class Request(dbus.service.Object):
    @dbus.service.method(REQUEST)
    def Close(self):
        self.remove_from_connection()

    @dbus.service.signal(REQUEST, signature="ua{sv}")
    def Response(self, response, results):
        pass


class Session(dbus.service.Object):
    def __init__(self, bus, path):
        super().__init__(bus, path)
        self.types = MONITOR
        self.cursor = CURSOR_EMBEDDED
        self.cast = None
        self.node = None

    @dbus.service.method(SESSION)
    def Close(self):
        if self.cast:
            self.cast.terminate()
            self.cast = None
        self.remove_from_connection()


def run(*command):
    return subprocess.run(command, capture_output=True, text=True).stdout.strip()


def display_size():
    for line in run("xdpyinfo").splitlines():
        if "dimensions:" in line:
            w, h = line.split()[1].split("x")
            return int(w), int(h)
    return 1280, 720


def window_geometry(xid):
    values = {}
    for line in run("xdotool", "getwindowgeometry", "--shell", str(xid)).splitlines():
        key, _, value = line.partition("=")
        values[key] = int(value)
    return (values.get("X", 0), values.get("Y", 0)), (values.get("WIDTH", 1), values.get("HEIGHT", 1))


def link_casts(nodes):
    """Links the input ports of streams whose target is one of the cast nodes to that node's output."""
    try:
        objects = json.loads(run("pw-dump") or "[]")
    except ValueError:
        return
    props = {o["id"]: (o.get("info") or {}).get("props", {}) for o in objects}
    ports = [(o["id"], props[o["id"]].get("node.id"), o["info"].get("direction"))
             for o in objects if o["type"].endswith(":Port") and o.get("info")]
    linked = {o["info"].get("input-port-id") for o in objects if o["type"].endswith(":Link") and o.get("info")}
    for node in nodes:
        outputs = [port for port, owner, direction in ports if owner == node and direction == "output"]
        readers = [i for i, p in props.items()
                   if str(node) in (str(p.get("node.target")), str(p.get("target.object")))]
        for port, owner, direction in ports:
            if owner in readers and direction == "input" and port not in linked and outputs:
                run("pw-link", str(outputs[0]), str(port))


def node_id(name, seconds=10):
    deadline = time.time() + seconds
    while time.time() < deadline:
        try:
            for item in json.loads(run("pw-dump") or "[]"):
                if item.get("info", {}).get("props", {}).get("node.name") == name:
                    return item["id"]
        except ValueError:
            pass
        time.sleep(0.2)
    raise RuntimeError("the cast's PipeWire node did not appear")


class Portal(dbus.service.Object):
    def __init__(self, bus):
        super().__init__(bus, PATH)
        self.bus = bus
        self.sessions = {}
        GLib.timeout_add(250, self.link)

    def link(self):
        nodes = [s.node for s in self.sessions.values() if s.cast and s.node is not None]
        if nodes:
            link_casts(nodes)
        return True

    def respond(self, sender, token, results, response=0):
        path = f"{PATH}/request/{sender_part(sender)}/{token}"
        request = Request(self.bus, path)
        GLib.timeout_add(20, lambda: (request.Response(dbus.UInt32(response), dbus.Dictionary(results, signature="sv")),
                                      request.remove_from_connection(), False)[-1])
        return dbus.ObjectPath(path)

    # ScreenCast

    @dbus.service.method(SCREENCAST, in_signature="a{sv}", out_signature="o", sender_keyword="sender")
    def CreateSession(self, options, sender):
        path = f"{PATH}/session/{sender_part(sender)}/{options.get('session_handle_token', uuid.uuid4().hex)}"
        self.sessions[path] = Session(self.bus, path)
        return self.respond(sender, options["handle_token"], {"session_handle": dbus.String(path)})

    @dbus.service.method(SCREENCAST, in_signature="oa{sv}", out_signature="o", sender_keyword="sender")
    def SelectSources(self, session, options, sender):
        s = self.sessions[str(session)]
        s.types = int(options.get("types", MONITOR))
        s.cursor = int(options.get("cursor_mode", CURSOR_EMBEDDED))
        return self.respond(sender, options["handle_token"], {})

    @dbus.service.method(SCREENCAST, in_signature="osa{sv}", out_signature="o", sender_keyword="sender")
    def Start(self, session, parent, options, sender):
        s = self.sessions[str(session)]
        name = "torvetra-cast-" + uuid.uuid4().hex[:8]
        source = ["ximagesrc", "use-damage=false", f"show-pointer={'true' if s.cursor == CURSOR_EMBEDDED else 'false'}"]
        if s.types & MONITOR:
            kind, position, size = MONITOR, (0, 0), display_size()
        else:
            xid = run("xdotool", "getactivewindow") or run("xdotool", "search", "--onlyvisible", "--name", ".")
            xid = int(xid.split()[0])
            kind = WINDOW
            position, size = window_geometry(xid)
            source.append(f"xid={xid}")
        # compositor writes each frame into a buffer of pipewiresink's own pool: the sink's copy of a
        # buffer from ximagesrc's pool leaves it empty in Debian 12's PipeWire (0.3.65). qos=true lets
        # compositor skip the frames it fell behind on while no reader was linked: sent in one burst,
        # they take all of the sink's buffers, and the sink, which drives the graph, gets none back.
        s.cast = subprocess.Popen(["gst-launch-1.0", "-q", *source, "!", "video/x-raw,framerate=30/1", "!",
                                   "compositor", "background=black", "start-time-selection=first", "!",
                                   f"video/x-raw,format=BGRx,width={size[0]},height={size[1]}", "!", "pipewiresink", "mode=provide", "qos=true",
                                   f"stream-properties=props,node.name={name},media.class=Video/Source"])
        try:
            s.node = node_id(name)
        except RuntimeError:
            s.cast.terminate()
            return self.respond(sender, options["handle_token"], {}, response=2)
        properties = {"source_type": dbus.UInt32(kind),
                      "position": dbus.Struct(position, signature="ii", variant_level=1),
                      "size": dbus.Struct(size, signature="ii", variant_level=1)}
        streams = dbus.Array([dbus.Struct((dbus.UInt32(s.node), dbus.Dictionary(properties, signature="sv")))],
                             signature="(ua{sv})")
        return self.respond(sender, options["handle_token"], {
            "streams": streams,
            "restore_token": dbus.String(options.get("restore_token") or uuid.uuid4().hex),
        })

    @dbus.service.method(SCREENCAST, in_signature="oa{sv}", out_signature="h")
    def OpenPipeWireRemote(self, session, options):
        remote = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
        remote.connect(os.path.join(os.environ["XDG_RUNTIME_DIR"], "pipewire-0"))
        fd = dbus.types.UnixFd(remote)
        remote.close()
        return fd

    # Settings

    @dbus.service.method(SETTINGS, in_signature="ss", out_signature="v")
    def ReadOne(self, namespace, key):
        if namespace == "org.freedesktop.appearance" and key == "color-scheme":
            return dbus.UInt32(0, variant_level=1)
        if namespace == "org.freedesktop.appearance" and key == "accent-color":
            return dbus.Struct((0.21, 0.52, 0.89), signature="ddd", variant_level=1)
        raise dbus.exceptions.DBusException("Requested setting not found",
                                            name="org.freedesktop.portal.Error.NotFound")

    # Properties

    PROPERTIES = {
        SCREENCAST: {"AvailableSourceTypes": dbus.UInt32(MONITOR | WINDOW),
                     "AvailableCursorModes": dbus.UInt32(1 | 2)},
    }

    @dbus.service.method(dbus.PROPERTIES_IFACE, in_signature="ss", out_signature="v")
    def Get(self, interface, name):
        return self.PROPERTIES[interface][name]


def main():
    dbus.mainloop.glib.DBusGMainLoop(set_as_default=True)
    bus = dbus.SessionBus()
    name = dbus.service.BusName(SERVICE, bus, do_not_queue=True)
    Portal(bus)
    GLib.MainLoop().run()
    del name


if __name__ == "__main__":
    main()
