/* gdbserver launcher: lets an app that cannot be attached to from outside start its own debug
   server. Add this file to the app's main shared library and define LAUNCH_GDBSERVER_FROM_APP.
   When the library is loaded, a thread opens a TCP control port on 127.0.0.1 and reports
   "gdbserver launcher: PID <pid>, control port <port>, protocol version 2" to the log. The IDE
   forwards that port, connects and sends a 4-byte length followed by the control block: the
   server port (int), the secondary port (int, non-zero for lldb-server's platform server) and
   the UTF-8 path of the server. The launcher then starts the server attached to this process;
   everything the server prints goes back over the connection. */
#ifdef LAUNCH_GDBSERVER_FROM_APP

#include <arpa/inet.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/prctl.h>
#include <sys/socket.h>
#include <unistd.h>

#ifdef __ANDROID__
#include <android/log.h>
#define LAUNCHER_LOG(...) __android_log_print(ANDROID_LOG_INFO, "VisualGDB_Launcher", __VA_ARGS__)
#else
#define LAUNCHER_LOG(...) (fprintf(stderr, __VA_ARGS__), fputc('\n', stderr), fflush(stderr))
#endif

static int read_all(int fd, void *buf, int size)
{
    int done = 0;
    while (done < size)
    {
        int n = (int)read(fd, (char *)buf + done, size - done);
        if (n <= 0)
            return 0;
        done += n;
    }
    return 1;
}

/* Runs the command in a child whose output goes to the control connection. */
static void run_with_output(int conn, char *const argv[])
{
    if (fork() == 0)
    {
        dup2(conn, 1);
        dup2(conn, 2);
        execv(argv[0], argv);
        fprintf(stderr, "gdbserver launcher: cannot start %s\n", argv[0]);
        _exit(1);
    }
}

static void *launcher_thread(void *arg)
{
    struct sockaddr_in addr;
    socklen_t addrLen = sizeof(addr);
    int listener, conn, blockLength, port, secondaryPort;
    char *block, *path, address[32], pid[16], platformAddress[32];
    (void)arg;

    listener = socket(AF_INET, SOCK_STREAM, 0);
    memset(&addr, 0, sizeof(addr));
    addr.sin_family = AF_INET;
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (listener < 0 || bind(listener, (struct sockaddr *)&addr, sizeof(addr)) != 0 || listen(listener, 1) != 0
        || getsockname(listener, (struct sockaddr *)&addr, &addrLen) != 0)
    {
        LAUNCHER_LOG("gdbserver launcher: cannot open the control port");
        return NULL;
    }

    LAUNCHER_LOG("gdbserver launcher: PID %d, control port %d, protocol version 2", (int)getpid(), ntohs(addr.sin_port));
    conn = accept(listener, NULL, NULL);
    close(listener);
    if (conn < 0 || !read_all(conn, &blockLength, 4) || blockLength < 8 || !(block = malloc(blockLength + 1))
        || !read_all(conn, block, blockLength))
    {
        LAUNCHER_LOG("gdbserver launcher: cannot read the control block");
        return NULL;
    }

    memcpy(&port, block, 4);
    memcpy(&secondaryPort, block + 4, 4);
    block[blockLength] = 0;
    path = block + 8;
    snprintf(pid, sizeof(pid), "%d", (int)getpid());

#ifdef PR_SET_PTRACER
    /* The server is a child of this process, which may otherwise not trace its parent. */
    prctl(PR_SET_PTRACER, PR_SET_PTRACER_ANY, 0, 0, 0);
#endif

    if (secondaryPort != 0)
    {
        /* lldb-server: the platform server on the secondary port and the debug server attached
           to this process, both listening on all interfaces. */
        char attach[32];
        snprintf(platformAddress, sizeof(platformAddress), "*:%d", secondaryPort);
        snprintf(address, sizeof(address), "*:%d", port);
        snprintf(attach, sizeof(attach), "--attach=%s", pid);
        {
            char *platformArgs[] = { path, "platform", "--server", "--listen", platformAddress, NULL };
            char *serverArgs[] = { path, "gdbserver", address, attach, NULL };
            run_with_output(conn, platformArgs);
            run_with_output(conn, serverArgs);
        }
    }
    else
    {
        char *serverArgs[] = { path, NULL, "--attach", pid, NULL };
        snprintf(address, sizeof(address), "localhost:%d", port);
        serverArgs[1] = address;
        run_with_output(conn, serverArgs);
    }

    close(conn);
    free(block);
    return NULL;
}

__attribute__((constructor)) static void launch_gdbserver(void)
{
    pthread_t thread;
    if (pthread_create(&thread, NULL, launcher_thread, NULL) == 0)
        pthread_detach(thread);
}

#endif
