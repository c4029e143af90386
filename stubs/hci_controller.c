/*
 * Stand-in for the Bluetooth Low Energy controller under test, which can't be had here: it serves
 * HCI over a pseudo-terminal in place of the controller's serial port.
 * Usage: hci_controller [BD_ADDR in hex]. The first line it prints is the path of its serial
 * device; then it prints each HCI command packet it gets as a line of hex octets and answers it
 * with a Command Complete event, until it is killed.
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

static int master;

static void readOctets(unsigned char *buffer, size_t count)
{
    while (count > 0)
    {
        ssize_t got = read(master, buffer, count);
        if (got <= 0)
            exit(1);
        buffer += got;
        count -= (size_t)got;
    }
}

static double seconds(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return now.tv_sec + now.tv_nsec / 1e9;
}

int main(int argc, char **argv)
{
    uint64_t address = argc > 1 ? strtoull(argv[1], NULL, 16) : 0x0000C0FFEE01;
    unsigned char command[3 + 255];
    double testStart = -1;
    struct termios tty;
    int slave;

    master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) < 0 || unlockpt(master) < 0)
        return 1;
    /* Held open so that the terminal stays up while sessions open and close it. */
    slave = open(ptsname(master), O_RDWR | O_NOCTTY);
    if (slave < 0 || tcgetattr(slave, &tty) < 0)
        return 1;
    cfmakeraw(&tty);
    tcsetattr(slave, TCSANOW, &tty);
    printf("%s\n", ptsname(master));
    fflush(stdout);

    for (;;)
    {
        unsigned char event[3 + 4 + 255] = {0x04, 0x0E, 0, 1};
        unsigned int opCode, length = 1, i;

        readOctets(command, 1);
        if (command[0] != 0x01)
            continue;
        readOctets(command, 3);
        readOctets(command + 3, command[2]);
        printf("01");
        for (i = 0; i < 3u + command[2]; i++)
            printf(" %02X", command[i]);
        printf("\n");
        fflush(stdout);

        opCode = command[0] | command[1] << 8;
        event[4] = command[0];
        event[5] = command[1];
        event[6] = 0x00;
        switch (opCode)
        {
        case 0x0C03:
            break;
        case 0x1009:
            for (i = 0; i < 6; i++)
                event[7 + i] = (unsigned char)(address >> (8 * i));
            length += 6;
            break;
        case 0x201D: case 0x201E: case 0x2033: case 0x2034: case 0x204F: case 0x2050:
            testStart = seconds();
            break;
        case 0x201F:
        {
            double packets = testStart < 0 ? 0 : (seconds() - testStart) / 625e-6;
            unsigned int count = packets > 0xFFFF ? 0xFFFF : (unsigned int)packets;
            event[7] = count & 0xFF;
            event[8] = count >> 8;
            length += 2;
            testStart = -1;
            break;
        }
        default:
            event[6] = 0x01;
        }
        event[2] = (unsigned char)(3 + length);
        if (write(master, event, 6 + length) < 0)
            return 1;
    }
}
