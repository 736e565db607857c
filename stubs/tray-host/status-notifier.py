# Stands in for the desktop's tray (a StatusNotifierWatcher with its host on the D-Bus session bus), which
# Xvfb + openbox lack: the program's tray icon (Avalonia's TrayIcon, a StatusNotifierItem) registers here.
#   status-notifier.py           keeps org.kde.StatusNotifierWatcher on the bus and lists the registered items
#   status-notifier.py activate  does what a click on the icon does: the last registered item's Activate
# Debian's python3 with python3-gi (Gio's D-Bus); run by stubs/run-here.sh.
import sys
from gi.repository import Gio, GLib

WATCHER = "org.kde.StatusNotifierWatcher"
XML = f"""<node><interface name="{WATCHER}">
  <method name="RegisterStatusNotifierItem"><arg type="s" direction="in"/></method>
  <property name="RegisteredStatusNotifierItems" type="as" access="read"/>
  <property name="IsStatusNotifierHostRegistered" type="b" access="read"/>
</interface></node>"""


def serve(bus):
    items, loop = [], GLib.MainLoop()

    def register(conn, sender, path, iface, method, params, invocation):
        items.append(params.unpack()[0])
        print("registered", items[-1], flush=True)
        invocation.return_value(None)

    def get(conn, sender, path, iface, name):
        return GLib.Variant("as", items) if name == "RegisteredStatusNotifierItems" else GLib.Variant("b", True)

    def owner_changed(conn, sender, path, iface, signal, params):
        name, _, new_owner = params.unpack()
        if not new_owner and name in items:
            items.remove(name)

    bus.register_object("/StatusNotifierWatcher", Gio.DBusNodeInfo.new_for_xml(XML).interfaces[0], register, get, None)
    bus.signal_subscribe("org.freedesktop.DBus", "org.freedesktop.DBus", "NameOwnerChanged", "/org/freedesktop/DBus",
                         None, Gio.DBusSignalFlags.NONE, owner_changed)
    # Another watcher already on the bus (a real desktop's) keeps the name: then this one ends.
    Gio.bus_own_name_on_connection(bus, WATCHER, Gio.BusNameOwnerFlags.NONE, None, lambda *_: loop.quit())
    loop.run()


def activate(bus):
    items = bus.call_sync(WATCHER, "/StatusNotifierWatcher", "org.freedesktop.DBus.Properties", "Get",
                          GLib.Variant("(ss)", (WATCHER, "RegisteredStatusNotifierItems")), None,
                          Gio.DBusCallFlags.NONE, 5000, None).unpack()[0]
    if not items:
        sys.exit("no tray item is registered (is the program running?)")
    # The item opens its menu at the pointer; the click position is not used.
    bus.call_sync(items[-1], "/StatusNotifierItem", "org.kde.StatusNotifierItem", "Activate",
                  GLib.Variant("(ii)", (0, 0)), None, Gio.DBusCallFlags.NONE, 5000, None)


bus = Gio.bus_get_sync(Gio.BusType.SESSION)
activate(bus) if sys.argv[1:] == ["activate"] else serve(bus)
