/*
 * Stand-in for the native logging library BaseUtility.dll, which can't be had.
 * It holds only the exports that SharedUtility.Logging (Logging.cs) declares:
 * InitializeWithCustomConfig, LogTrace, LogDebug, LogInfo, LogWarn, LogError,
 * LogFatal and LogAnalytics. Each call writes one line
 *   time LEVEL [logger] file:line function: message
 * to standard error, or, once InitializeWithCustomConfig was given a path, appends
 * it to that file (the stand-in has no configuration of its own; a null or empty
 * path goes back to standard error).
 * Marshalling as declared in Logging.cs: default charset (Ansi, UTF-8 char* under
 * Mono), default calling convention (cdecl here), arguments
 * (file, line, function, message, logger).
 */
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <sys/time.h>
#include <time.h>

static pthread_mutex_t _lock = PTHREAD_MUTEX_INITIALIZER;
static char _logPath[4096];

static const char *text(const char *s)
{
    return s ? s : "";
}

static void write_line(const char *level, const char *file, int line, const char *function,
                       const char *message, const char *logger)
{
    struct timeval now;
    struct tm local;
    char stamp[32];
    FILE *out;

    gettimeofday(&now, NULL);
    localtime_r(&now.tv_sec, &local);
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", &local);

    pthread_mutex_lock(&_lock);
    out = _logPath[0] ? fopen(_logPath, "a") : stderr;
    if (out)
    {
        fprintf(out, "%s.%03ld %s [%s] %s:%d %s: %s\n", stamp, (long)(now.tv_usec / 1000), level,
                text(logger), text(file), line, text(function), text(message));
        if (out == stderr)
            fflush(out);
        else
            fclose(out);
    }
    pthread_mutex_unlock(&_lock);
}

void InitializeWithCustomConfig(const char *pathToConfig)
{
    pthread_mutex_lock(&_lock);
    snprintf(_logPath, sizeof _logPath, "%s", text(pathToConfig));
    pthread_mutex_unlock(&_lock);
}

void LogTrace(const char *file, int line, const char *function, const char *message, const char *logger)
{
    write_line("TRACE", file, line, function, message, logger);
}

void LogDebug(const char *file, int line, const char *function, const char *message, const char *logger)
{
    write_line("DEBUG", file, line, function, message, logger);
}

void LogInfo(const char *file, int line, const char *function, const char *message, const char *logger)
{
    write_line("INFO", file, line, function, message, logger);
}

void LogWarn(const char *file, int line, const char *function, const char *message, const char *logger)
{
    write_line("WARN", file, line, function, message, logger);
}

void LogError(const char *file, int line, const char *function, const char *message, const char *logger)
{
    write_line("ERROR", file, line, function, message, logger);
}

void LogFatal(const char *file, int line, const char *function, const char *message, const char *logger)
{
    write_line("FATAL", file, line, function, message, logger);
}

void LogAnalytics(const char *file, int line, const char *function, const char *message)
{
    write_line("ANALYTICS", file, line, function, message, "");
}
