/*
 * Stand-in for Windows' Comdlg32.dll GetSaveFileName (the native "Save As" dialog), as
 * MichelsonUIHandler.SaveCurrentResultAsPNG calls it through DllImport("Comdlg32.dll"). Built as
 * libComdlg32.dll.so, the name .NET on Linux looks for. No dialog is shown: it answers the path in
 * SAVE_DIALOG_PATH when that is set, else the default file name joined into the initial folder.
 * Strings are UTF-8 (CharSet.Auto on Linux); buffer sizes are taken in bytes.
 */
#include <stdlib.h>
#include <string.h>

/* The OPENFILENAME record, field for field as src/OpenFileName.cs declares it (Sequential). */
typedef struct OpenFileName
{
    int structSize;
    void *dlgOwner;
    void *instance;
    const char *filter;
    char *customFilter;
    int maxCustFilter;
    int filterIndex;
    char *file;
    int maxFile;
    char *fileTitle;
    int maxFileTitle;
    const char *initialDir;
    const char *title;
    int flags;
    short fileOffset;
    short fileExtension;
    const char *defExt;
    void *custData;
    void *hook;
    const char *templateName;
    void *reservedPtr;
    int reservedInt;
    int flagsEx;
} OpenFileName;

/*
 * Returns 1 with the chosen path in ofn->file, or 0 (as for "Cancel") when there is no record,
 * no buffer, no name to answer, or the path does not fit in maxFile bytes with its NUL.
 */
int GetSaveFileName(OpenFileName *ofn)
{
    if (ofn == NULL || ofn->file == NULL || ofn->maxFile <= 0)
    {
        return 0;
    }

    const char *chosen = getenv("SAVE_DIALOG_PATH");
    const char *dir = "";
    const char *name;
    const char *separator = "";

    if (chosen != NULL && chosen[0] != '\0')
    {
        name = chosen;
    }
    else
    {
        name = ofn->file;
        if (name[0] == '\0')
        {
            return 0;
        }

        if (ofn->initialDir != NULL && ofn->initialDir[0] != '\0' && name[0] != '/')
        {
            dir = ofn->initialDir;
            separator = dir[strlen(dir) - 1] == '/' ? "" : "/";
        }
    }

    size_t dirLength = strlen(dir);
    size_t separatorLength = strlen(separator);
    size_t nameLength = strlen(name);
    size_t total = dirLength + separatorLength + nameLength;
    if (total + 1 > (size_t)ofn->maxFile)
    {
        return 0;
    }

    /* The name may be the file buffer itself, so it is moved before the folder is put in front. */
    memmove(ofn->file + dirLength + separatorLength, name, nameLength + 1);
    memcpy(ofn->file, dir, dirLength);
    memcpy(ofn->file + dirLength, separator, separatorLength);

    return 1;
}
