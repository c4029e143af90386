/*
 * Replacement for National Instruments' native driver niBluetoothDTM_net.dll and the NI-VISA
 * serial session under it, which can't be had here. Written from the P/Invoke declarations in
 * NIBluetoothDtmNativeMethods.cs: it holds the 15 entry points they import and does their work
 * for real, sending HCI command packets over a serial device (the HCI UART transport) and reading
 * back the controller's Command Complete or Command Status event.
 * Built by the Makefile beside it into libniBluetoothDTM_net.dll.so, which .NET's probing finds
 * beside the assemblies.
 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define ERROR_RESOURCE_NAME   -1
#define ERROR_OPEN            -2
#define ERROR_SERIAL_SETTING  -3
#define ERROR_TIMEOUT         -4
#define ERROR_IO              -5
#define ERROR_PARAMETER       -6

typedef struct
{
    int fd;
    unsigned int timeoutMs;
} Session;

static const struct { unsigned int rate; speed_t speed; } baudRates[] = {
    {50, B50}, {75, B75}, {110, B110}, {134, B134}, {150, B150}, {200, B200}, {300, B300},
    {600, B600}, {1200, B1200}, {1800, B1800}, {2400, B2400}, {4800, B4800}, {9600, B9600},
    {19200, B19200}, {38400, B38400}, {57600, B57600}, {115200, B115200}, {230400, B230400},
    {460800, B460800}, {500000, B500000}, {576000, B576000}, {921600, B921600},
    {1000000, B1000000}, {1152000, B1152000}, {1500000, B1500000}, {2000000, B2000000},
    {2500000, B2500000}, {3000000, B3000000}, {3500000, B3500000}, {4000000, B4000000}};

int niBluetoothDTM_ConfigureVISASerialSettings(void *handle, unsigned short dataBits, unsigned int baudRate,
                                               unsigned short flowControl, unsigned short stopBits, unsigned short parity)
{
    Session *session = handle;
    struct termios tty, applied;
    const tcflag_t controlFlags = CSIZE | CSTOPB | PARENB | PARODD | CMSPAR | CRTSCTS, inputFlags = IXON | IXOFF;
    static const tcflag_t sizes[] = {CS5, CS6, CS7, CS8};
    size_t i;

    if (tcgetattr(session->fd, &tty) < 0)
        return ERROR_IO;
    cfmakeraw(&tty);
    tty.c_cflag |= CLOCAL | CREAD;
    tty.c_cflag &= ~controlFlags;
    tty.c_iflag &= ~inputFlags;

    if (dataBits < 5 || dataBits > 8)
        return ERROR_SERIAL_SETTING;
    tty.c_cflag |= sizes[dataBits - 5];

    for (i = 0; i < sizeof baudRates / sizeof baudRates[0] && baudRates[i].rate != baudRate; i++)
        ;
    if (i == sizeof baudRates / sizeof baudRates[0])
        return ERROR_SERIAL_SETTING;
    cfsetspeed(&tty, baudRates[i].speed);

    /* termios has no DTR/DSR flow control (VISA's 4) */
    if (flowControl & ~3)
        return ERROR_SERIAL_SETTING;
    if (flowControl & 1)
        tty.c_iflag |= IXON | IXOFF;
    if (flowControl & 2)
        tty.c_cflag |= CRTSCTS;

    /* a UART gives 1.5 stop bits when asked for two with 5 data bits */
    if (stopBits == 20 || (stopBits == 15 && dataBits == 5))
        tty.c_cflag |= CSTOPB;
    else if (stopBits != 10)
        return ERROR_SERIAL_SETTING;

    switch (parity)
    {
    case 0: break;
    case 1: tty.c_cflag |= PARENB | PARODD; break;
    case 2: tty.c_cflag |= PARENB; break;
    case 3: tty.c_cflag |= PARENB | CMSPAR | PARODD; break;
    case 4: tty.c_cflag |= PARENB | CMSPAR; break;
    default: return ERROR_SERIAL_SETTING;
    }

    /* tcsetattr succeeds when any part is applied: read back what the device holds */
    if (tcsetattr(session->fd, TCSANOW, &tty) < 0 || tcgetattr(session->fd, &applied) < 0)
        return ERROR_SERIAL_SETTING;
    if ((applied.c_cflag & controlFlags) != (tty.c_cflag & controlFlags) ||
        (applied.c_iflag & inputFlags) != (tty.c_iflag & inputFlags) || cfgetospeed(&applied) != cfgetospeed(&tty))
        return ERROR_SERIAL_SETTING;
    return 0;
}

int niBluetoothDTM_OpenVISASession(const char *resourceName, void **handle)
{
    size_t length = strlen(resourceName);
    char path[4096];
    Session *session;

    *handle = NULL;
    if (length <= 4 + 7 || length - 11 >= sizeof path || strncasecmp(resourceName, "ASRL", 4) != 0 ||
        strcasecmp(resourceName + length - 7, "::INSTR") != 0)
        return ERROR_RESOURCE_NAME;
    memcpy(path, resourceName + 4, length - 11);
    path[length - 11] = '\0';

    session = malloc(sizeof *session);
    session->fd = open(path, O_RDWR | O_NOCTTY);
    session->timeoutMs = 2000;
    if (session->fd >= 0 && niBluetoothDTM_ConfigureVISASerialSettings(session, 8, 9600, 0, 10, 0) == 0)
    {
        *handle = session;
        return 0;
    }
    if (session->fd >= 0)
        close(session->fd);
    free(session);
    return ERROR_OPEN;
}

int niBluetoothDTM_CloseVISASession(void *handle)
{
    Session *session = handle;
    int status = close(session->fd) < 0 ? ERROR_IO : 0;
    free(session);
    return status;
}

int niBluetoothDTM_SetVISATimeout(void *handle, unsigned int timeout)
{
    ((Session *)handle)->timeoutMs = timeout;
    return 0;
}

static long long nowMs(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return now.tv_sec * 1000LL + now.tv_nsec / 1000000;
}

/* Reads count octets before the deadline. */
static int readOctets(Session *session, unsigned char *buffer, size_t count, long long deadline)
{
    while (count > 0)
    {
        struct pollfd pending = {session->fd, POLLIN, 0};
        long long left = deadline - nowMs();
        ssize_t got;

        if (left <= 0)
            return ERROR_TIMEOUT;
        if (poll(&pending, 1, (int)left) < 0)
        {
            if (errno == EINTR)
                continue;
            return ERROR_IO;
        }
        if (!(pending.revents & (POLLIN | POLLERR | POLLHUP)))
            continue;
        got = read(session->fd, buffer, count);
        if (got <= 0)
            return ERROR_IO;
        buffer += got;
        count -= (size_t)got;
    }
    return 0;
}

/*
 * Sends one HCI command packet and reads events until the Command Complete or Command Status
 * event for its opcode. The answer's status and the return parameters after it go to answer,
 * and their number to answerLength.
 */
static int hciCommand(void *handle, int opCode, const unsigned char *parameters, size_t parameterLength,
                      unsigned char answer[256], size_t *answerLength)
{
    Session *session = handle;
    unsigned char packet[4 + 255];
    unsigned char event[2 + 255];
    size_t written = 0;
    long long deadline;

    if (parameterLength > 255)
        return ERROR_PARAMETER;
    packet[0] = 0x01;
    packet[1] = opCode & 0xFF;
    packet[2] = opCode >> 8;
    packet[3] = (unsigned char)parameterLength;
    memcpy(packet + 4, parameters, parameterLength);
    while (written < 4 + parameterLength)
    {
        ssize_t count = write(session->fd, packet + written, 4 + parameterLength - written);
        if (count < 0 && errno != EINTR)
            return ERROR_IO;
        if (count > 0)
            written += (size_t)count;
    }

    deadline = nowMs() + session->timeoutMs;
    for (;;)
    {
        int status = readOctets(session, event, 1, deadline);
        if (status < 0)
            return status;
        if (event[0] != 0x04)
            continue;
        status = readOctets(session, event, 2, deadline);
        if (status == 0)
            status = readOctets(session, event + 2, event[1], deadline);
        if (status < 0)
            return status;

        /* Command Complete: Num_HCI_Command_Packets, Command_Opcode, Return_Parameters */
        if (event[0] == 0x0E && event[1] >= 4 && (event[3] | event[4] << 8) == opCode)
        {
            *answerLength = event[1] - 3u;
            memcpy(answer, event + 5, *answerLength);
            return 0;
        }
        /* Command Status: Status, Num_HCI_Command_Packets, Command_Opcode */
        if (event[0] == 0x0F && event[1] >= 4 && (event[4] | event[5] << 8) == opCode)
        {
            *answerLength = 1;
            answer[0] = event[2];
            return 0;
        }
    }
}

/* Sends a command whose answer is its status. */
static int hciStatusCommand(void *handle, int opCode, const unsigned char *parameters, size_t parameterLength,
                            int *status)
{
    unsigned char answer[256];
    size_t answerLength;
    int result = hciCommand(handle, opCode, parameters, parameterLength, answer, &answerLength);
    if (result == 0)
        *status = answer[0];
    return result;
}

int niBluetoothDTM_HCIReset(void *handle, int *status)
{
    return hciStatusCommand(handle, 0x0C03, NULL, 0, status);
}

int niBluetoothDTM_HCIReadBD_ADDR(void *handle, int64_t *bluetoothDeviceAddress, int *status)
{
    unsigned char answer[256];
    size_t answerLength;
    int result = hciCommand(handle, 0x1009, NULL, 0, answer, &answerLength);
    int i;

    if (result < 0)
        return result;
    *status = answer[0];
    *bluetoothDeviceAddress = 0;
    for (i = 6; i >= 1; i--)
        *bluetoothDeviceAddress = *bluetoothDeviceAddress << 8 | (i < (int)answerLength ? answer[i] : 0);
    return 0;
}

int niBluetoothDTM_HCILEReceiverTest(void *handle, int channelNumber, int *status)
{
    unsigned char parameters[] = {(unsigned char)channelNumber};
    return hciStatusCommand(handle, 0x201D, parameters, sizeof parameters, status);
}

int niBluetoothDTM_HCILETransmitterTest(void *handle, int channelNumber, int payloadLengthBytes, int lePatternType,
                                        int *status)
{
    unsigned char parameters[] = {(unsigned char)channelNumber, (unsigned char)payloadLengthBytes,
                                  (unsigned char)lePatternType};
    return hciStatusCommand(handle, 0x201E, parameters, sizeof parameters, status);
}

int niBluetoothDTM_HCILETestEnd(void *handle, int *packetCount, int *status)
{
    unsigned char answer[256];
    size_t answerLength;
    int result = hciCommand(handle, 0x201F, NULL, 0, answer, &answerLength);

    if (result < 0)
        return result;
    *status = answer[0];
    *packetCount = answerLength >= 3 ? answer[1] | answer[2] << 8 : 0;
    return 0;
}

int niBluetoothDTM_HCILEEnhancedReceiverTest(void *handle, int channelNumber, int modulationIndex, int phy, int *status)
{
    unsigned char parameters[] = {(unsigned char)channelNumber, (unsigned char)phy, (unsigned char)modulationIndex};
    return hciStatusCommand(handle, 0x2033, parameters, sizeof parameters, status);
}

int niBluetoothDTM_HCILEEnhancedTransmitterTest(void *handle, int channelNumber, int payloadLengthBytes,
                                                int lePatternType, int phy, int *status)
{
    unsigned char parameters[] = {(unsigned char)channelNumber, (unsigned char)payloadLengthBytes,
                                  (unsigned char)lePatternType, (unsigned char)phy};
    return hciStatusCommand(handle, 0x2034, parameters, sizeof parameters, status);
}

/*
 * Appends the Constant Tone Extension parameters: CTE_Length in 8 us units (0 when direction
 * finding is Disabled), CTE_Type (0 AoA; AoD 1 with 1 us slots, 2 with 2 us slots), the
 * Slot_Durations when asked for, Switching_Pattern_Length and the Antenna_IDs.
 */
static size_t appendConstantToneExtension(unsigned char *parameters, size_t length, int directionFindingMode,
                                          int withSlotDurations, int switchingPatternLength, double cteLength,
                                          double cteSlotDuration, const int *antennaID, int antennaIDArraySize)
{
    int i;
    parameters[length++] = directionFindingMode == 0 ? 0 : (unsigned char)(cteLength / 8);
    parameters[length++] = directionFindingMode == 2 ? (unsigned char)cteSlotDuration : 0;
    if (withSlotDurations)
        parameters[length++] = (unsigned char)cteSlotDuration;
    parameters[length++] = (unsigned char)switchingPatternLength;
    for (i = 0; i < antennaIDArraySize && length < 255; i++)
        parameters[length++] = (unsigned char)antennaID[i];
    return length;
}

int niBluetoothDTM_HCILEDirectionFindingReceiverTest(void *handle, int channelNumber, int modulationIndex, int phy,
                                                     int directionFindingMode, int switchingPatternLength,
                                                     double cteLength, double cteSlotDuration, const int *antennaID,
                                                     int antennaIDArraySize, int *status)
{
    unsigned char parameters[255] = {(unsigned char)channelNumber, (unsigned char)phy, (unsigned char)modulationIndex};
    size_t length = appendConstantToneExtension(parameters, 3, directionFindingMode, 1, switchingPatternLength,
                                                cteLength, cteSlotDuration, antennaID, antennaIDArraySize);
    return hciStatusCommand(handle, 0x204F, parameters, length, status);
}

int niBluetoothDTM_HCILEDirectionFindingTransmitterTest(void *handle, int channelNumber, int payloadLength,
                                                        int lePatternType, int phy, int directionFindingMode,
                                                        int switchingPatternLength, double cteLength,
                                                        double cteSlotDuration, const int *antennaID,
                                                        int antennaIDArraySize, int *status)
{
    unsigned char parameters[255] = {(unsigned char)channelNumber, (unsigned char)payloadLength,
                                     (unsigned char)lePatternType, (unsigned char)phy};
    size_t length = appendConstantToneExtension(parameters, 4, directionFindingMode, 0, switchingPatternLength,
                                                cteLength, cteSlotDuration, antennaID, antennaIDArraySize);
    return hciStatusCommand(handle, 0x2050, parameters, length, status);
}

int niBluetoothDTM_CreateCustomCommand(void *handle, const int *opCode, int opCodeLength, const int *commandParameters,
                                       int commandParameterLength, int *returnParameters, int arraySize,
                                       int *actualArraySize)
{
    unsigned char parameters[255];
    unsigned char answer[256];
    size_t answerLength;
    int result, i;

    if (opCodeLength != 2 || commandParameterLength < 0 || commandParameterLength > 255)
        return ERROR_PARAMETER;
    for (i = 0; i < commandParameterLength; i++)
        parameters[i] = (unsigned char)commandParameters[i];
    result = hciCommand(handle, (opCode[0] & 0xFF) | (opCode[1] & 0xFF) << 8, parameters,
                        (size_t)commandParameterLength, answer, &answerLength);
    if (result < 0)
        return result;
    *actualArraySize = (int)answerLength;
    if (arraySize >= (int)answerLength)
        for (i = 0; i < (int)answerLength; i++)
            returnParameters[i] = answer[i];
    return 0;
}

int niBluetoothDTM_GetErrorString(void *handle, int errorCode, char *errorMessage, int errorMessageLength)
{
    const char *message;
    (void)handle;
    switch (errorCode)
    {
    case 0: message = "No error."; break;
    case ERROR_RESOURCE_NAME: message = "Invalid resource name: a serial resource is named ASRL<device path>::INSTR."; break;
    case ERROR_OPEN: message = "The serial device could not be opened."; break;
    case ERROR_SERIAL_SETTING: message = "The serial device can't apply this serial setting."; break;
    case ERROR_TIMEOUT: message = "Timeout expired before the HCI event of the command was received."; break;
    case ERROR_IO: message = "An I/O error occurred on the serial device."; break;
    case ERROR_PARAMETER: message = "Invalid HCI command: the opcode takes two octets and the parameters at most 255."; break;
    default: message = "Unknown error code."; break;
    }
    if (errorMessageLength > 0)
        snprintf(errorMessage, (size_t)errorMessageLength, "%s (%d)", message, errorCode);
    return 0;
}
