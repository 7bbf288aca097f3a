/* Stands in for the Windows calls the plugin makes under Mono: kernel32's GetPrivateProfileStringW and
   WritePrivateProfileStringW (INI files in UTF-8, strings from Mono in UTF-16) and user32's
   GetAsyncKeyState, GetForegroundWindow and GetWindowThreadProcessId (key state and input focus of the
   X display, the owning process from a window's _NET_WM_PID). */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>

/* A new UTF-8 copy of UTF-16 text; NULL gives an empty string. */
static char *to_utf8(const uint16_t *text)
{
    size_t n = 0;
    while (text && text[n])
        n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = text[i];
        /* A surrogate pair becomes one code point. */
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return out;
}

/* Copies n bytes of UTF-8 into buffer as UTF-16, at most size - 1 units and a NUL; returns the units
   copied. A broken sequence becomes U+FFFD. */
static int to_utf16(const char *text, size_t n, uint16_t *buffer, int size)
{
    const unsigned char *p = (const unsigned char *)text, *end = p + n;
    int count = 0;
    while (p < end) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (c >= 0x80 && !more)
            c = 0xFFFD;
        if (more)
            c &= 0x3F >> more;
        for (; more > 0; more--) {
            if (p == end || (*p & 0xC0) != 0x80) {
                c = 0xFFFD;
                break;
            }
            c = c << 6 | (*p++ & 0x3F);
        }
        /* Only whole characters are copied, so a pair is never cut in half. */
        if (count + (c >= 0x10000 ? 2 : 1) > size - 1)
            break;
        if (c >= 0x10000) {
            buffer[count++] = 0xD800 + ((c - 0x10000) >> 10);
            buffer[count++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
        } else {
            buffer[count++] = c;
        }
    }
    buffer[count] = 0;
    return count;
}

/* The whole file, NUL-terminated, or NULL when it cannot be read. */
static char *read_file(const char *path, size_t *length)
{
    FILE *file = fopen(path, "rb");
    if (!file)
        return NULL;
    size_t size = 0, got;
    char *text = malloc(4097);
    while ((got = fread(text + size, 1, 4096, file)) > 0) {
        size += got;
        text = realloc(text, size + 4097);
    }
    fclose(file);
    text[size] = 0;
    *length = size;
    return text;
}

/* Whether text[start, end) with blanks trimmed equals name, ignoring case. */
static int same(const char *text, size_t start, size_t end, const char *name)
{
    while (start < end && (text[start] == ' ' || text[start] == '\t'))
        start++;
    while (end > start && (text[end - 1] == ' ' || text[end - 1] == '\t'))
        end--;
    return end - start == strlen(name) && strncasecmp(text + start, name, end - start) == 0;
}

/* Where find saw things: the key's line (without its line break) and value, and the point after the
   section's last line, where a new key goes. */
struct spot {
    int section;
    size_t line_start, line_end, value_start, value_end, insert;
};

/* Looks for the key in the first section of that name; returns 1 when the key is there. */
static int find(const char *text, size_t length, const char *section, const char *key, struct spot *spot)
{
    size_t pos = length >= 3 && memcmp(text, "\xEF\xBB\xBF", 3) == 0 ? 3 : 0;
    int inside = 0;
    memset(spot, 0, sizeof *spot);
    while (pos < length) {
        size_t start = pos, end = pos;
        while (end < length && text[end] != '\n')
            end++;
        size_t next = end < length ? end + 1 : end, a = start, b = end;
        while (a < b && (text[a] == ' ' || text[a] == '\t'))
            a++;
        while (b > a && (text[b - 1] == ' ' || text[b - 1] == '\t' || text[b - 1] == '\r'))
            b--;
        if (a < b && text[a] == '[') {
            if (inside)
                return 0;
            const char *close = memchr(text + a, ']', b - a);
            if (close && same(text, a + 1, close - text, section)) {
                inside = spot->section = 1;
                spot->insert = next;
            }
        } else if (inside && a < b) {
            spot->insert = next;
            const char *equals = memchr(text + a, '=', b - a);
            if (text[a] != ';' && equals && same(text, a, equals - text, key)) {
                spot->line_start = start;
                spot->line_end = end > start && text[end - 1] == '\r' ? end - 1 : end;
                spot->value_start = equals - text + 1;
                spot->value_end = b;
                while (spot->value_start < b && (text[spot->value_start] == ' ' || text[spot->value_start] == '\t'))
                    spot->value_start++;
                return 1;
            }
        }
        pos = next;
    }
    return 0;
}

int GetPrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *fallback,
    uint16_t *buffer, int size, const uint16_t *path)
{
    if (!buffer || size <= 0)
        return 0;
    char *file = to_utf8(path), *name = to_utf8(section), *entry = to_utf8(key), *text = NULL;
    size_t length;
    struct spot spot;
    int count;
    /* Without a section, key or path the default is given; listing names is not done here. */
    if (section && key && path)
        text = read_file(file, &length);
    if (text && find(text, length, name, entry, &spot)) {
        count = to_utf16(text + spot.value_start, spot.value_end - spot.value_start, buffer, size);
    } else {
        char *value = to_utf8(fallback);
        count = to_utf16(value, strlen(value), buffer, size);
        free(value);
    }
    free(text);
    free(file);
    free(name);
    free(entry);
    return count;
}

int WritePrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *value,
    const uint16_t *path)
{
    /* Deleting a key or section (a NULL value or key) is not needed here and fails. */
    if (!section || !key || !value || !path)
        return 0;
    char *file = to_utf8(path), *name = to_utf8(section), *entry = to_utf8(key), *data = to_utf8(value);
    size_t length = 0;
    char *text = read_file(file, &length);
    if (!text)
        text = calloc(1, 1);
    /* New lines end as the file's lines do. */
    const char *nl = strstr(text, "\r\n") ? "\r\n" : "\n";
    struct spot spot;
    size_t cut_start, cut_end;
    char *insert = malloc(strlen(name) + strlen(entry) + strlen(data) + 16);
    if (find(text, length, name, entry, &spot)) {
        /* Only the key's own line is replaced. */
        cut_start = spot.line_start;
        cut_end = spot.line_end;
        sprintf(insert, "%s=%s", entry, data);
    } else {
        cut_start = cut_end = spot.section ? spot.insert : length;
        /* A last line without a line break gets one before the new text. */
        const char *before = cut_start > 0 && text[cut_start - 1] != '\n' ? nl : "";
        if (spot.section)
            sprintf(insert, "%s%s=%s%s", before, entry, data, nl);
        else
            sprintf(insert, "%s[%s]%s%s=%s%s", before, name, nl, entry, data, nl);
    }
    FILE *out = fopen(file, "wb");
    int ok = out != NULL;
    if (out) {
        ok &= fwrite(text, 1, cut_start, out) == cut_start;
        ok &= fputs(insert, out) >= 0;
        ok &= fwrite(text + cut_end, 1, length - cut_end, out) == length - cut_end;
        ok &= fclose(out) == 0;
    }
    free(insert);
    free(text);
    free(file);
    free(name);
    free(entry);
    free(data);
    return ok;
}

/* One connection to the X display, opened on first use, shared by the calls below under s_lock (the
   hotkeys poll from a background thread). */
static pthread_mutex_t s_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *s_display;
static int s_opened;
static int s_failed;
static Atom s_pid_atom;
static XErrorHandler s_previous;

/* A window that vanished between two calls only fails the call; errors of other connections in the
   process (WinForms' own) still go to the handler that was there before. WinForms sets its handler when
   it starts, so GetWindowThreadProcessId puts this one back in front each time. */
static int on_error(Display *display, XErrorEvent *error)
{
    if (display == s_display) {
        s_failed = 1;
        return 0;
    }
    return s_previous ? s_previous(display, error) : 0;
}

/* The display, or NULL when there is none; called with s_lock held. */
static Display *display(void)
{
    if (!s_opened) {
        s_opened = 1;
        s_display = XOpenDisplay(NULL);
        if (s_display)
            s_pid_atom = XInternAtom(s_display, "_NET_WM_PID", False);
    }
    return s_display;
}

short GetAsyncKeyState(int vk)
{
    /* The key symbols of the virtual key: modifiers count on either side. */
    KeySym symbols[2] = { 0, 0 };
    if (vk >= 'A' && vk <= 'Z')
        symbols[0] = XK_a + vk - 'A';
    else if (vk >= '0' && vk <= '9')
        symbols[0] = XK_0 + vk - '0';
    else if (vk >= 0x70 && vk <= 0x87)
        symbols[0] = XK_F1 + vk - 0x70;
    else if (vk == 0x10)
        symbols[0] = XK_Shift_L, symbols[1] = XK_Shift_R;
    else if (vk == 0x11)
        symbols[0] = XK_Control_L, symbols[1] = XK_Control_R;
    else if (vk == 0x12)
        symbols[0] = XK_Alt_L, symbols[1] = XK_Alt_R;
    else if (vk == 0x13)
        symbols[0] = XK_Pause;
    else if (vk == 0x91)
        symbols[0] = XK_Scroll_Lock;
    else
        return 0;
    short state = 0;
    pthread_mutex_lock(&s_lock);
    Display *d = display();
    if (d) {
        char keys[32];
        XQueryKeymap(d, keys);
        for (int i = 0; i < 2; i++) {
            KeyCode code = symbols[i] ? XKeysymToKeycode(d, symbols[i]) : 0;
            if (code && (keys[code >> 3] >> (code & 7) & 1))
                state = (short)0x8000;
        }
    }
    pthread_mutex_unlock(&s_lock);
    return state;
}

void *GetForegroundWindow(void)
{
    Window focus = None;
    int revert;
    pthread_mutex_lock(&s_lock);
    if (display())
        XGetInputFocus(s_display, &focus, &revert);
    /* With PointerRoot (no window manager, as under a bare Xvfb) keys go to the top window under the
       pointer. */
    if (focus == PointerRoot) {
        Window root, child;
        int x, y, wx, wy;
        unsigned mask;
        focus = XQueryPointer(s_display, DefaultRootWindow(s_display), &root, &child, &x, &y, &wx, &wy, &mask)
            ? child : None;
    }
    pthread_mutex_unlock(&s_lock);
    return (void *)(uintptr_t)focus;
}

unsigned GetWindowThreadProcessId(void *window, unsigned *pid)
{
    Window w = (Window)(uintptr_t)window;
    unsigned found = 0;
    pthread_mutex_lock(&s_lock);
    if (display() && w) {
        XErrorHandler current = XSetErrorHandler(on_error);
        if (current != on_error)
            s_previous = current;
        s_failed = 0;
        /* The window or the nearest parent below the root that carries _NET_WM_PID. */
        while (w && !found && !s_failed) {
            Atom type;
            int format;
            unsigned long count, after;
            unsigned char *data = NULL;
            if (XGetWindowProperty(s_display, w, s_pid_atom, 0, 1, False, XA_CARDINAL, &type, &format, &count,
                    &after, &data) == Success && data && format == 32 && count == 1)
                found = (unsigned)*(unsigned long *)data;
            if (data)
                XFree(data);
            Window root = None, parent = None, *children = NULL;
            unsigned n;
            if (!found && !XQueryTree(s_display, w, &root, &parent, &children, &n))
                parent = None;
            if (children)
                XFree(children);
            w = parent == root ? None : parent;
        }
    }
    pthread_mutex_unlock(&s_lock);
    if (pid)
        *pid = found;
    /* The thread is not known; 1 stands for "found". */
    return found ? 1 : 0;
}
