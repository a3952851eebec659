/*
 * Stand-in for EvritraCamera.dll, the camera device's native library, which this machine lacks.
 * Built into libEvritraCamera.so beside ZendaZa.exe on non-Windows builds. Instead of a camera it
 * reads camera-usage events from standard input, one line "<arg1> <name>" each, and hands every
 * event to the registered callback.
 */
#include <stdio.h>

/* Program.CallbackData: an int, then a 20-character inline string with its terminator. */
typedef struct
{
    int arg1;
    char arg2[20];
} CallbackData;

typedef void (*CallbackFunc)(CallbackData *data);

static CallbackFunc registered;
static volatile int connected;

void RegisterCameraUsage(CallbackFunc callback)
{
    registered = callback;
}

/* Delivers the events read from standard input until its end, or until DisconnecteCamera. */
int ConnectCamera(void)
{
    char line[256];
    CallbackData data;

    connected = 1;
    while (connected && fgets(line, sizeof line, stdin) != NULL)
    {
        data.arg2[0] = '\0';
        if (sscanf(line, "%d %19s", &data.arg1, data.arg2) < 1)
            continue;
        if (connected && registered != NULL)
            registered(&data);
    }
    return 0;
}

void DisconnecteCamera(void)
{
    connected = 0;
}
