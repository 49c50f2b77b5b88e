/* Stand-in for user32.dll under Mono on Linux (see README): the calls of KeyboardHook and
   SingleInstance. Linux has no global hotkeys nor messages to another process's windows:
   those calls succeed and do nothing. */
#include <stdint.h>

/* A message number of the registered range (0xC000-0xFFFF), the same for the same name. */
unsigned int RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t hash = 2166136261u;
    for (; *name; name++)
        hash = (hash ^ *name) * 16777619u;
    return 0xC000 + hash % 0x4000;
}

int PostMessageW(void *hwnd, unsigned int msg, void *wparam, void *lparam)
{
    return 1;
}

int RegisterHotKey(void *hwnd, int id, unsigned int modifiers, unsigned int key)
{
    return 1;
}

int UnregisterHotKey(void *hwnd, int id)
{
    return 1;
}
