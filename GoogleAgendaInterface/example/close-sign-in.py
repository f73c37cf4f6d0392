# Closes the sign-in window ("Google") on the X display, as a user would: the example waits on it.
# Needs Debian's python3-xlib.
from Xlib import X, display, protocol

screen = display.Display()
for window in screen.screen().root.query_tree().children:
    if window.get_wm_name() == "Google":
        message = [screen.intern_atom("WM_DELETE_WINDOW"), X.CurrentTime, 0, 0, 0]
        window.send_event(protocol.event.ClientMessage(window=window, client_type=screen.intern_atom("WM_PROTOCOLS"), data=(32, message)))
screen.flush()
