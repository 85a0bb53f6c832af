/* Stand-in for the Integrator program, which this machine doesn't have; built with gcc as Integrator.exe beside
   IntegratorHelper.exe. It writes the arguments it was started with, then serves the Integrator's named pipe
   (named after its exe; under Mono a Unix socket CoreFxPipe_Integrator in the temp folder) and writes each
   command it receives (name and argument), each as a line to its standard output and to Integrator.log beside
   it, until it is killed. It is native so that its process is named Integrator, as IntegratorHelper finds it. */
#include <libgen.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

static char logName[4096];

static void writeLine(const char *line)
{
    FILE *log = fopen(logName, "a");
    printf("%s\n", line);
    fflush(stdout);
    if (log != NULL)
    {
        fprintf(log, "%s\n", line);
        fclose(log);
    }
}

int main(int argc, char **argv)
{
    char exe[4096] = "", line[4096] = "Started:", *tmp = getenv("TMPDIR"), *name;
    struct sockaddr_un address = { AF_UNIX };
    int i, server, client;
    FILE *input;

    readlink("/proc/self/exe", exe, sizeof(exe) - 1);
    name = basename(strdup(exe));
    *strrchr(name, '.') = '\0';
    snprintf(logName, sizeof(logName), "%s/%s.log", dirname(exe), name);

    for (i = 1; i < argc; i++)
    {
        snprintf(line + strlen(line), sizeof(line) - strlen(line), " %s", argv[i]);
    }
    writeLine(line);

    snprintf(address.sun_path, sizeof(address.sun_path), "%s/CoreFxPipe_%s", tmp != NULL ? tmp : "/tmp", name);
    server = socket(AF_UNIX, SOCK_STREAM, 0);
    /* another Integrator started at the same time may bind between this one's unlink and bind: take it over */
    for (i = 0; i < 10 && (unlink(address.sun_path), bind(server, (struct sockaddr *)&address, sizeof(address)) != 0); i++)
    {
    }
    if (i == 10 || listen(server, 5) != 0)
    {
        perror(address.sun_path);
        return 1;
    }
    while ((client = accept(server, NULL, NULL)) >= 0)
    {
        input = fdopen(client, "r");
        while (fgets(line, sizeof(line), input) != NULL)
        {
            line[strcspn(line, "\r\n")] = '\0';
            writeLine(line);
        }
        fclose(input);
    }
    return 0;
}
