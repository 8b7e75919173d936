/*
 * Stand-in for the Windows window manager (user32) on systems without it, built by the DeskLink
 * project with gcc as libuser32.so. A "window" is a file in the folder named by the environment
 * variable USER32_WINDOWS_DIR: the file name is the window's class name and its contents are the
 * window text. Handles are 1-based indexes into a table of the windows found so far.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dirent.h>
#include <unistd.h>

#define MAX_WINDOWS 256

static char *windows[MAX_WINDOWS];
static int window_count = 0;

static int text_equals(const char *path, const char *text)
{
    FILE *file = fopen(path, "rb");
    if (file == NULL)
        return 0;
    char buffer[4096];
    size_t length = fread(buffer, 1, sizeof(buffer) - 1, file);
    fclose(file);
    buffer[length] = '\0';
    return strcmp(buffer, text) == 0;
}

static void *handle_for(const char *path)
{
    for (int i = 0; i < window_count; i++)
        if (strcmp(windows[i], path) == 0)
            return (void *)(long)(i + 1);
    if (window_count == MAX_WINDOWS)
        return NULL;
    windows[window_count] = strdup(path);
    return (void *)(long)(++window_count);
}

void *FindWindow(const char *class_name, const char *window_name)
{
    const char *folder = getenv("USER32_WINDOWS_DIR");
    if (folder == NULL)
        return NULL;
    char path[4096];
    if (class_name != NULL)
    {
        snprintf(path, sizeof(path), "%s/%s", folder, class_name);
        if (access(path, F_OK) != 0 || (window_name != NULL && !text_equals(path, window_name)))
            return NULL;
        return handle_for(path);
    }
    DIR *dir = opendir(folder);
    if (dir == NULL)
        return NULL;
    void *found = NULL;
    struct dirent *entry;
    while (found == NULL && (entry = readdir(dir)) != NULL)
    {
        if (entry->d_name[0] == '.')
            continue;
        snprintf(path, sizeof(path), "%s/%s", folder, entry->d_name);
        if (window_name == NULL || text_equals(path, window_name))
            found = handle_for(path);
    }
    closedir(dir);
    return found;
}

int IsWindow(void *handle)
{
    long index = (long)handle;
    return index > 0 && index <= window_count && access(windows[index - 1], F_OK) == 0;
}

int SetWindowText(void *handle, const char *text)
{
    if (!IsWindow(handle))
        return 0;
    FILE *file = fopen(windows[(long)handle - 1], "wb");
    if (file == NULL)
        return 0;
    fputs(text != NULL ? text : "", file);
    fclose(file);
    return 1;
}
