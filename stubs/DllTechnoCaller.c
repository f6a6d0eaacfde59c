/*
 * Stand-in for the vendor's DllTechnoCaller.dll and the caller-ID device behind it, which can't
 * be had here. Built as libDllTechnoCaller.so, the name under which Mono finds "DllTechnoCaller.dll".
 *
 * Device events come from the text file named by TECHNOCALLER_EVENTS, one a line:
 *     EVENT DEVICE LINE [VALUE]
 * GetNewAnswer hands on the next unread line's EVENT (0 when there is none), and the Get... call
 * that follows reads its out-parameters from that line. The file is followed as it grows.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define BUFFER_SIZE 300

static char _path[4096];
static long _offset;
static short _device, _line;
static char _value[BUFFER_SIZE];

static void fill(unsigned char *buffer, const char *text)
{
    memset(buffer, 0, BUFFER_SIZE);
    strncpy((char *)buffer, text, BUFFER_SIZE - 1);
}

short GetNewAnswer(unsigned char *data)
{
    const char *path = getenv("TECHNOCALLER_EVENTS");
    char text[BUFFER_SIZE];
    short event = 0;
    FILE *file;

    if (path == NULL) return 0;
    // Another file starts from its first line.
    if (strcmp(path, _path) != 0)
    {
        strncpy(_path, path, sizeof _path - 1);
        _offset = 0;
    }
    file = fopen(path, "r");
    if (file == NULL) return 0;
    fseek(file, _offset, SEEK_SET);
    // Only whole lines are read; a line still being written waits for the next poll.
    while (event == 0 && fgets(text, sizeof text, file) != NULL && strchr(text, '\n') != NULL)
    {
        _offset = ftell(file);
        _device = _line = 0;
        _value[0] = '\0';
        if (sscanf(text, "%hd %hd %hd %299s", &event, &_device, &_line, _value) < 1) event = 0;
        else
        {
            text[strcspn(text, "\r\n")] = '\0';
            fill(data, text);
        }
    }
    fclose(file);
    return event;
}

void GetAnswer(short *deviceIndex, short *lineIndex)
{
    *deviceIndex = _device;
    *lineIndex = _line;
}

void GetHockOff(short *deviceIndex, short *lineIndex)
{
    GetAnswer(deviceIndex, lineIndex);
}

void GetLineDisconnect(short *deviceIndex, short *lineIndex)
{
    GetAnswer(deviceIndex, lineIndex);
}

void GetCallerID(short *deviceIndex, short *lineIndex, unsigned char *callerIdNumber)
{
    GetAnswer(deviceIndex, lineIndex);
    fill(callerIdNumber, _value);
}

void GetDialNumber(short *deviceIndex, short *lineIndex, unsigned char *dial)
{
    GetAnswer(deviceIndex, lineIndex);
    fill(dial, _value);
}

void GetHockOn(short *deviceIndex, short *lineIndex, short *timeSec)
{
    GetAnswer(deviceIndex, lineIndex);
    *timeSec = (short)atoi(_value);
}

void GetRing(short *deviceIndex, short *lineIndex, short *ring)
{
    GetHockOn(deviceIndex, lineIndex, ring);
}

void GetMissedCall(short *deviceIndex, short *lineIndex, short *ring)
{
    GetHockOn(deviceIndex, lineIndex, ring);
}

void GetDeviceConnect(short *deviceIndex, short *serialDevice, short *lineCountOfDevice)
{
    *deviceIndex = _device;
    *serialDevice = (short)atoi(_value);
    *lineCountOfDevice = _line;
}

void GetDeviceDisConnect(short *deviceIndex)
{
    *deviceIndex = _device;
}
