/*
 * Stand-in for SarHost.exe of the release folder: a native program, so that it shows as a
 * process named SarHost. Like SarHost it needs SAR's default.json to start; it then runs in the
 * background until "SarHost.exe --stop", which stops every running SarHost.
 */
#include <dirent.h>
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* Sends SIGTERM to every other process named SarHost.exe; returns how many are still running. */
static int signal_others(void)
{
    int running = 0;
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    while (proc && (entry = readdir(proc))) {
        int pid = atoi(entry->d_name);
        char path[64], name[64] = "";
        if (pid <= 0 || pid == getpid())
            continue;
        snprintf(path, sizeof path, "/proc/%d/comm", pid);
        FILE *file = fopen(path, "r");
        if (!file)
            continue;
        if (fgets(name, sizeof name, file) && strcmp(name, "SarHost.exe\n") == 0 && kill(pid, SIGTERM) == 0)
            running++;
        fclose(file);
    }
    if (proc)
        closedir(proc);
    return running;
}

int main(int argc, char **argv)
{
    if (argc > 1 && strcmp(argv[1], "--stop") == 0) {
        for (int tries = 0; tries < 50 && signal_others() > 0; tries++)
            usleep(100000);
        return 0;
    }
    char config[4096];
    const char *appdata = getenv("APPDATA");
    if (appdata)
        snprintf(config, sizeof config, "%s/SynchronousAudioRouter/default.json", appdata);
    else
        snprintf(config, sizeof config, "%s/.config/SynchronousAudioRouter/default.json", getenv("HOME"));
    if (access(config, R_OK) != 0) {
        fprintf(stderr, "SarHost: 找不到 SAR 設定檔 %s\n", config);
        return 1;
    }
    /* Leaves the caller's output pipes, as a background program does. */
    int null = open("/dev/null", O_RDWR);
    dup2(null, 0);
    dup2(null, 1);
    dup2(null, 2);
    for (;;)
        pause();
}
