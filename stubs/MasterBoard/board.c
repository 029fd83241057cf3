/* Stand-in for the MasterBoard I/O board on the other end of a serial cable (a socat pty pair).
   It answers ControllerMaster's 16-byte frames 0x80 <address> <command> ... <address> 0x80 sent to its address:
   'I' with its sensor and output states, 'O' (outputs 1-3, buzzer 8) and 'T' (lights) with a short acknowledge.
   The sensors are read at every 'I' from <folder>/sensors: eight characters 0/1 for InPut01..InPut08.
   The outputs, lights and buzzer are written to <folder>/board after every command.
   Usage: board <pty> <folder> [address, default A4]
   Build: gcc -o board board.c */
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

static const char *folder;
static unsigned char outs[4], lights[4][7];
static unsigned char sensors[8];
static int buzzer[2];

static void write_state(void)
{
    char path[4096], tmp[4096];
    snprintf(path, sizeof path, "%s/board", folder);
    snprintf(tmp, sizeof tmp, "%s/board.tmp", folder);
    FILE *f = fopen(tmp, "w");
    if (!f)
        return;
    for (int i = 1; i <= 3; i++)
        fprintf(f, "out %d %d\n", i, outs[i]);
    for (int i = 1; i <= 3; i++)
        fprintf(f, "light %d %d %d %d %d %d\n", i, lights[i][0], lights[i][1], lights[i][2],
                lights[i][3] << 8 | lights[i][4], lights[i][5] << 8 | lights[i][6]);
    fprintf(f, "buzzer %d %d\n", buzzer[0], buzzer[1]);
    fclose(f);
    rename(tmp, path);
}

static void read_sensors(void)
{
    char path[4096], text[9];
    snprintf(path, sizeof path, "%s/sensors", folder);
    FILE *f = fopen(path, "r");
    if (!f)
        return;
    if (fgets(text, sizeof text, f) && strlen(text) == 8) /* a file being written keeps the last states */
        for (int i = 0; i < 8; i++)
            sensors[i] = text[i] == '1';
    fclose(f);
}

int main(int argc, char **argv)
{
    if (argc < 3) {
        fprintf(stderr, "usage: %s <pty> <folder> [address]\n", argv[0]);
        return 2;
    }
    folder = argv[2];
    unsigned char address = argc > 3 ? (unsigned char)strtol(argv[3], NULL, 16) : 0xA4;
    int fd = open(argv[1], O_RDWR | O_NOCTTY);
    if (fd < 0) {
        perror(argv[1]);
        return 1;
    }
    struct termios tio;
    if (tcgetattr(fd, &tio) == 0) {
        cfmakeraw(&tio);
        tcsetattr(fd, TCSANOW, &tio);
    }
    write_state();

    unsigned char frame[16];
    int have = 0;
    for (;;) {
        ssize_t n = read(fd, frame + have, sizeof frame - have);
        if (n <= 0)
            return n == 0 ? 0 : 1;
        have += n;
        while (have > 0 && frame[0] != 0x80)
            memmove(frame, frame + 1, --have);
        if (have < 16)
            continue;
        have = 0;
        if (frame[15] != 0x80 || frame[1] != frame[14] || frame[1] != address)
            continue;

        unsigned char reply[16] = {0x80, 0xA0, frame[2]};
        int length = 5;
        if (frame[2] == 'I') {
            read_sensors();
            for (int i = 0; i < 8; i++)
                reply[10 - i] = sensors[i];
            for (int i = 1; i <= 3; i++)
                reply[14 - i] = outs[i];
            length = 16;
        } else if (frame[2] == 'O' && frame[3] == 0x08) {
            buzzer[0] = frame[7] << 8 | frame[8];
            buzzer[1] = frame[9] << 8 | frame[10];
        } else if (frame[2] == 'O' && frame[3] >= 1 && frame[3] <= 3) {
            outs[frame[3]] = frame[4] != 0;
        } else if (frame[2] == 'T' && frame[3] >= 1 && frame[3] <= 3) {
            memcpy(lights[frame[3]], frame + 4, 7);
        } else {
            continue;
        }
        reply[length - 2] = 0xA0;
        reply[length - 1] = 0x80;
        write(fd, reply, length);
        write_state();
    }
}
