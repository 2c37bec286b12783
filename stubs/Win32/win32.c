/* Stand-in for the two Win32 entry points the game's file dialog calls (WindowsNativeFileDialog), for machines
 * without Windows. Built by ArCoTet.csproj into libcomdlg32.dll.so and libuser32.dll.so, the names .NET probes for
 * DllImport("comdlg32.dll") / ("user32.dll") on Linux and macOS.
 * GetOpenFileName shows no dialog: it answers with the path in the environment variable ARCOTET_PICK_FILE (the file
 * the player or a test "picks"), written into the caller's file buffer as UTF-16; unset or empty = cancelled. */
#include <stdint.h>
#include <stdlib.h>

/* OPENFILENAME as the game lays it out (LayoutKind.Sequential; strings are pointers). */
typedef struct
{
    int32_t structSize;
    void *dlgOwner, *instance;
    const char *filter, *customFilter;
    int32_t maxCustFilter, filterIndex;
    uint16_t *file;
    int32_t maxFile;
    void *fileTitle;
    int32_t maxFileTitle;
    const char *initialDir, *title;
    int32_t flags;
    int16_t fileOffset, fileExtension;
    const char *defExt;
    void *custData, *hook;
    const char *templateName;
    void *reservedPtr;
    int32_t reservedInt, flagsEx;
} OpenFileName;

void *GetForegroundWindow(void)
{
    return NULL;
}

/* Decodes UTF-8 into the UTF-16 buffer; fails (0) when nothing is picked or the path does not fit. */
int32_t GetOpenFileName(OpenFileName *ofn)
{
    const unsigned char *p = (const unsigned char *)getenv("ARCOTET_PICK_FILE");
    if (p == NULL || *p == 0 || ofn == NULL || ofn->file == NULL)
        return 0;
    int32_t n = 0;
    while (*p)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- > 0 && *p)
            c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000)
        {
            if (n + 2 >= ofn->maxFile)
                return 0;
            c -= 0x10000;
            ofn->file[n++] = (uint16_t)(0xD800 | (c >> 10));
            c = 0xDC00 | (c & 0x3FF);
        }
        if (n + 1 >= ofn->maxFile)
            return 0;
        ofn->file[n++] = (uint16_t)c;
    }
    ofn->file[n] = 0;
    return 1;
}
