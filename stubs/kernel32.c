/*
 * Stand-in for kernel32's GetPrivateProfileString on Linux, where Mono has no kernel32.
 * ThermalHelper calls it through DllImport("kernel32", CharSet.Unicode), so its strings come
 * and go as UTF-16; the INI file is read as UTF-8 text. The build compiles it into
 * libkernel32.so beside ThermalHelper.dll, where Mono looks for it.
 */
#include <ctype.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static void ToUtf8(const uint16_t *text, char *out, size_t outSize)
{
    iconv_t converter = iconv_open("UTF-8", "UTF-16LE");
    char *in = (char *)text;
    size_t inLeft = 0;
    size_t outLeft = outSize - 1;

    while (text[inLeft / 2] != 0)
        inLeft += 2;
    iconv(converter, &in, &inLeft, &out, &outLeft);
    *out = 0;
    iconv_close(converter);
}

static char *Trim(char *text)
{
    char *end = text + strlen(text);

    while (isspace((unsigned char)*text))
        text++;
    while (end > text && isspace((unsigned char)end[-1]))
        end--;
    *end = 0;
    return text;
}

/* Copies the value of keyName in [sectionName] of the file, else the default, into returnString,
   cut to returnStringLength characters with its terminating zero; returns the characters copied. */
int GetPrivateProfileString(const uint16_t *sectionName, const uint16_t *keyName, const uint16_t *defaultReturnString,
                            uint16_t *returnString, int returnStringLength, const uint16_t *filePath)
{
    char section[1024], key[1024], defaultValue[1024], path[4096], line[4096];
    char *value = NULL;
    int inSection = 0;

    ToUtf8(sectionName, section, sizeof section);
    ToUtf8(keyName, key, sizeof key);
    ToUtf8(defaultReturnString, defaultValue, sizeof defaultValue);
    ToUtf8(filePath, path, sizeof path);

    FILE *file = fopen(path, "r");
    if (file != NULL)
    {
        while (value == NULL && fgets(line, sizeof line, file) != NULL)
        {
            char *text = Trim(line);
            char *close = strchr(text, ']');
            char *equals = strchr(text, '=');
            if (text[0] == '[' && close != NULL)
            {
                *close = 0;
                inSection = strcasecmp(Trim(text + 1), section) == 0;
            }
            else if (inSection && equals != NULL)
            {
                *equals = 0;
                if (strcasecmp(Trim(text), key) == 0)
                    value = Trim(equals + 1);
            }
        }
        fclose(file);
    }
    if (value == NULL)
        value = defaultValue;

    iconv_t converter = iconv_open("UTF-16LE", "UTF-8");
    char *in = value;
    char *out = (char *)returnString;
    size_t inLeft = strlen(value);
    size_t outLeft = (size_t)(returnStringLength - 1) * 2;
    iconv(converter, &in, &inLeft, &out, &outLeft);
    iconv_close(converter);

    int copied = (int)((out - (char *)returnString) / 2);
    returnString[copied] = 0;
    return copied;
}
