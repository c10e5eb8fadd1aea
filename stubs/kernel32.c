/* Stand-in for Windows' KERNEL32.DLL GetPrivateProfileString, which Mono does not have.
   Loaded with LD_PRELOAD so that Mono finds it in __Internal. Reads [section] / key=value
   lines from the file (names case-insensitive) and copies the value, or the default when
   the file, section or key is missing, into the buffer; returns the length copied. */
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
    {
        s++;
    }
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
    {
        end--;
    }
    *end = '\0';
    return s;
}

static unsigned int copy_out(const char *value, char *buffer, unsigned int size)
{
    size_t length = strlen(value);
    if (size == 0)
    {
        return 0;
    }
    if (length > size - 1)
    {
        length = size - 1;
    }
    memcpy(buffer, value, length);
    buffer[length] = '\0';
    return (unsigned int)length;
}

unsigned int GetPrivateProfileString(const char *section, const char *key, const char *defaultValue,
                                     char *buffer, unsigned int size, const char *fileName)
{
    char line[4096];
    int inSection = 0;
    FILE *file = fopen(fileName, "r");
    if (file != NULL)
    {
        while (fgets(line, sizeof(line), file) != NULL)
        {
            char *text = trim(line);
            char *equals;
            if (text[0] == '[')
            {
                char *close = strchr(text, ']');
                if (close != NULL)
                {
                    *close = '\0';
                }
                inSection = strcasecmp(trim(text + 1), section) == 0;
                continue;
            }
            equals = strchr(text, '=');
            if (inSection && equals != NULL)
            {
                *equals = '\0';
                if (strcasecmp(trim(text), key) == 0)
                {
                    fclose(file);
                    return copy_out(trim(equals + 1), buffer, size);
                }
            }
        }
        fclose(file);
    }
    return copy_out(defaultValue != NULL ? defaultValue : "", buffer, size);
}
