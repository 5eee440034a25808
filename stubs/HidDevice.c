/*
 * Stand-in for the keyboard maker's native HID library (HidDevice.dll) and for the keyboard itself
 * (VID 0x28DA, PID 0x1101), neither of which can be had on this machine. Built as libHidDevice.so,
 * which Mono loads for HidDevice.dll. It holds only the functions that Reset calls, and a keyboard
 * with five HID interfaces that answers the commands it is sent.
 *
 * The keyboard's interfaces arrive, restart and leave as window messages, sent through Mono's
 * embedding API to System.Windows.Forms.XplatUI.SendMessage from the stand-in's own threads.
 * A line "unplug" or "restart" on standard input, or Keyboard_Unplug and Keyboard_Restart, does
 * to the stand-in keyboard what unplugging or restarting a real one does.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { unsigned int ID, Usage, UsagePage; int bOpen; } DEVICE_STATE;
typedef struct { unsigned int UsagePage, Usage; } USAGE_DEVICE;
typedef struct { unsigned int ProductID, VendorID, DeviceNumber; USAGE_DEVICE UsageDevice[10]; } CAPTURE_HID_DEVICE;
typedef struct { unsigned short Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength; } HIDP_CAPS;
typedef void (*CallBack)(int ID, unsigned char *pBuffer, int Length);

/* Mono's embedding API, exported by the mono process that loads this library. */
void *mono_domain_get(void);
void *mono_thread_attach(void *domain);
void mono_thread_detach(void *thread);
void *mono_image_loaded(const char *name);
void *mono_class_from_name(void *image, const char *name_space, const char *name);
void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);

#define KEYBOARD_VID 0x28DA
#define KEYBOARD_PID 0x1101
#define KEYBOARD_VERSION 0x0105
#define INTERFACES 5

/* The keyboard's interfaces: 0xFF00/0xFF00 answers commands, 0xFF01/0x01 takes them. */
static struct { HIDP_CAPS caps; unsigned int id, oldId; int present; } keyboard[INTERFACES] = {
    { { 0xFF00, 0xFF00, 65, 65, 0 } },
    { { 0x01, 0xFF01, 0, 0, 264 } },
    { { 0x02, 0x01, 8, 0, 0 } },
    { { 0x80, 0x01, 2, 0, 0 } },
    { { 0x01, 0x0C, 3, 0, 0 } },
};

static CAPTURE_HID_DEVICE capture;
static CallBack readCallBack;
static void *window, *domain;
static int message;
static unsigned int nextId = 0x100;

/* Sends each present interface that the capture filter names to the window, opened or closed. */
static void Notify(int bOpen)
{
    if (window == NULL)
    {
        return;
    }
    void *thread = mono_thread_attach(domain);
    void *xplatUI = mono_class_from_name(mono_image_loaded("System.Windows.Forms"), "System.Windows.Forms", "XplatUI");
    void *sendMessage = mono_class_get_method_from_name(xplatUI, "SendMessage", 4);
    for (unsigned int i = 0; i < capture.DeviceNumber && i < 10; i++)
    {
        for (int k = 0; k < INTERFACES; k++)
        {
            if (keyboard[k].present && keyboard[k].caps.UsagePage == capture.UsageDevice[i].UsagePage && keyboard[k].caps.Usage == capture.UsageDevice[i].Usage)
            {
                /* The window reads the state later, on its own thread, so each message has its own. */
                DEVICE_STATE *state = malloc(sizeof(DEVICE_STATE));
                state->ID = keyboard[k].id;
                state->Usage = keyboard[k].caps.Usage;
                state->UsagePage = keyboard[k].caps.UsagePage;
                state->bOpen = bOpen;
                intptr_t wParam = 1, lParam = (intptr_t)state;
                void *args[] = { &window, &message, &wParam, &lParam };
                mono_runtime_invoke(sendMessage, NULL, args, NULL);
            }
        }
    }
    mono_thread_detach(thread);
}

/* Plugs the keyboard in, or restarts it: every interface comes (back) with a new ID. */
static void *PlugIn(void *unused)
{
    for (int k = 0; k < INTERFACES; k++)
    {
        keyboard[k].oldId = keyboard[k].present ? keyboard[k].id : nextId;
        keyboard[k].id = nextId++;
        keyboard[k].present = 1;
    }
    Notify(1);
    return NULL;
}

static void *Unplug(void *unused)
{
    Notify(0);
    for (int k = 0; k < INTERFACES; k++)
    {
        keyboard[k].present = 0;
    }
    return NULL;
}

static void Start(void *(*action)(void *))
{
    pthread_t thread;
    pthread_create(&thread, NULL, action, NULL);
    pthread_detach(thread);
}

void Keyboard_Unplug(void) { Start(Unplug); }

void Keyboard_Restart(void) { Start(PlugIn); }

static void *ReadInput(void *unused)
{
    char line[64];
    while (fgets(line, sizeof line, stdin) != NULL)
    {
        if (strcmp(line, "unplug\n") == 0)
        {
            Unplug(NULL);
        }
        else if (strcmp(line, "restart\n") == 0)
        {
            PlugIn(NULL);
        }
    }
    return NULL;
}

/* The present interface with this ID, or with the ID it had before a restart; -1 if none. */
static int Find(unsigned int ID, int oldIds)
{
    for (int k = 0; k < INTERFACES; k++)
    {
        if (keyboard[k].present && (keyboard[k].id == ID || (oldIds && keyboard[k].oldId == ID)))
        {
            return k;
        }
    }
    return -1;
}

void HidDevice_Version(char *version)
{
    strcpy(version, "HidDevice stand-in 1.0");
}

void HidDevice_SetCaptureDevice(CAPTURE_HID_DEVICE *captureDevice, int index)
{
    capture = *captureDevice;
}

void HidDevice_SetReadCallBack(CallBack callBack, int index)
{
    readCallBack = callBack;
}

int HidDevice_Open(void *hWnd, int msg, int index)
{
    static int reading;
    window = hWnd;
    message = msg;
    domain = mono_domain_get();
    if (capture.VendorID == KEYBOARD_VID && capture.ProductID == KEYBOARD_PID)
    {
        Start(PlugIn);
    }
    if (!reading)
    {
        reading = 1;
        Start(ReadInput);
    }
    return 1;
}

void HidDevice_Close(int index)
{
    window = NULL;
}

unsigned short HidDevice_GetDevVersion(int index)
{
    return KEYBOARD_VERSION;
}

HIDP_CAPS *HidDevice_GETCAPS(unsigned int ID, int index)
{
    int k = Find(ID, 1);
    return k < 0 ? NULL : &keyboard[k].caps;
}

/* The keyboard carries out the command and answers it from its 0xFF00/0xFF00 interface. */
int HidDevice_SetFeature(unsigned int ID, unsigned char *data, int length, int index)
{
    int k = Find(ID, 0);
    if (k < 0 || length != keyboard[k].caps.FeatureReportByteLength)
    {
        return 0;
    }
    unsigned char reply[65] = { 0x00, 0x00, 0x00, data[0] };
    /* 07 01 FF restores the defaults; any other command is unknown. */
    reply[4] = (data[0] == 0x07 && data[1] == 0x01 && data[2] == 0xFF) ? 0 : 1;
    if (readCallBack != NULL)
    {
        readCallBack(keyboard[0].id, reply, sizeof reply);
    }
    return 1;
}
