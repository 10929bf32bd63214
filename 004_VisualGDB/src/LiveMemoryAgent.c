/* Live memory agent: reads and writes the memory of a running process for LiveMemoryAgent.cs.
   Started as "LiveMemoryAgent_v1 <pid>"; prints "+init,v=1", then answers one line per request
   read from stdin:
     r<n> <hex address> <count>              -> <n>:<count>:<hex bytes>
     w<n> <hex address> <count> <hex bytes>  -> <n>:<bytes written>
   or <n>:-<error name> when the access fails; "q" ends the agent. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <fcntl.h>
#include <unistd.h>

static const char *error_name(int code)
{
    switch (code)
    {
    case EPERM: return "EPERM";
    case EACCES: return "EACCES";
    case EFAULT: return "EFAULT";
    case EIO: return "EIO";
    case ESRCH: return "ESRCH";
    case ENOENT: return "ENOENT";
    case EINVAL: return "EINVAL";
    default: return "EUNKNOWN";
    }
}

int main(int argc, char **argv)
{
    char path[64], line[65536];
    unsigned char *buffer = NULL;
    size_t capacity = 0;
    int fd;

    if (argc < 2)
    {
        fprintf(stderr, "usage: %s <pid>\n", argv[0]);
        return 1;
    }

    snprintf(path, sizeof(path), "/proc/%s/mem", argv[1]);
    fd = open(path, O_RDWR);
    if (fd < 0)
        fd = open(path, O_RDONLY);

    printf("+init,v=1\n");
    fflush(stdout);

    while (fgets(line, sizeof(line), stdin))
    {
        char kind = line[0], *p;
        unsigned long n, address, count, i;

        if (kind == 'q')
            break;
        if (kind != 'r' && kind != 'w')
            continue;

        n = strtoul(line + 1, &p, 10);
        address = strtoul(p, &p, 16);
        count = strtoul(p, &p, 10);
        if (count > capacity)
        {
            free(buffer);
            capacity = count;
            buffer = malloc(capacity);
        }

        if (fd < 0)
        {
            printf("%lu:-%s\n", n, error_name(errno));
        }
        else if (kind == 'r')
        {
            ssize_t done = pread(fd, buffer, count, (off_t)address);
            if (done < 0)
                printf("%lu:-%s\n", n, error_name(errno));
            else
            {
                printf("%lu:%ld:", n, (long)done);
                for (i = 0; i < (unsigned long)done; i++)
                    printf("%02x", buffer[i]);
                printf("\n");
            }
        }
        else
        {
            ssize_t done;
            for (i = 0; i < count; i++)
                buffer[i] = (unsigned char)strtoul(p, &p, 16);
            done = pwrite(fd, buffer, count, (off_t)address);
            if (done < 0)
                printf("%lu:-%s\n", n, error_name(errno));
            else
                printf("%lu:%ld\n", n, (long)done);
        }
        fflush(stdout);
    }

    if (fd >= 0)
        close(fd);
    free(buffer);
    return 0;
}
