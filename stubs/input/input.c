/*
 * Stand-in for Windows' input.dll, which Wine lacks, for running the program's command-line
 * modes under Wine (run-wine.sh builds it with x86_64-w64-mingw32-gcc -shared and puts it beside
 * the exe). Not part of the program and never shipped.
 *
 * It exports only InstallLayoutOrTip(profile, flags), as Core/Native.cs declares it. A keyboard
 * profile "LLLL:KLID" is written where Core/InputSources.cs reads the user's list:
 *   HKCU\Control Panel\International\User Profile\<language tag>  value "LLLL:KLID" (DWORD)
 *   HKCU\Keyboard Layout\Preload                                   value "n" = "KLID"
 * With ILOT_UNINSTALL both are removed again. Text-service profiles ("LLLL:{clsid}{guid}") are
 * not handled. Returns whether it added or removed the profile.
 */
#include <windows.h>
#include <wchar.h>

#define ILOT_UNINSTALL 0x1

static const WCHAR UserProfile[] = L"Control Panel\\International\\User Profile";
static const WCHAR Preload[] = L"Keyboard Layout\\Preload";

/* Adds KLID to Preload under the first free number, unless it is already there. */
static BOOL add_preload(const WCHAR *klid)
{
    HKEY key;
    WCHAR name[16], data[16];
    BOOL ok = FALSE;
    if (RegCreateKeyExW(HKEY_CURRENT_USER, Preload, 0, NULL, 0, KEY_ALL_ACCESS, NULL, &key, NULL)) return FALSE;
    for (int n = 1; n < 1000; n++)
    {
        DWORD size = sizeof(data), type;
        swprintf(name, 16, L"%d", n);
        if (RegQueryValueExW(key, name, NULL, &type, (BYTE *)data, &size) == ERROR_SUCCESS)
        {
            if (type == REG_SZ && !_wcsicmp(data, klid)) { ok = TRUE; break; }
            continue;
        }
        ok = !RegSetValueExW(key, name, 0, REG_SZ, (const BYTE *)klid, (DWORD)(wcslen(klid) + 1) * sizeof(WCHAR));
        break;
    }
    RegCloseKey(key);
    return ok;
}

/* Removes every Preload value that names KLID. */
static BOOL remove_preload(const WCHAR *klid)
{
    HKEY key;
    WCHAR name[16], data[16];
    BOOL removed = FALSE;
    if (RegOpenKeyExW(HKEY_CURRENT_USER, Preload, 0, KEY_ALL_ACCESS, &key)) return FALSE;
    for (DWORD i = 0;;)
    {
        DWORD nameLen = 16, size = sizeof(data), type;
        if (RegEnumValueW(key, i, name, &nameLen, NULL, &type, (BYTE *)data, &size)) break;
        /* A deleted value shifts the rest down, so the index only moves on when nothing was deleted. */
        if (type == REG_SZ && !_wcsicmp(data, klid) && !RegDeleteValueW(key, name)) removed = TRUE;
        else i++;
    }
    RegCloseKey(key);
    return removed;
}

__declspec(dllexport) BOOL WINAPI InstallLayoutOrTip(const WCHAR *profile, DWORD flags)
{
    WCHAR lang[5], klid[9], tag[LOCALE_NAME_MAX_LENGTH], path[128];
    HKEY key;
    BOOL done = FALSE;

    if (!profile || wcslen(profile) != 13 || profile[4] != L':') return FALSE;
    wcsncpy(lang, profile, 4); lang[4] = 0;
    wcscpy(klid, profile + 5);

    /* The language's subkey is named by its tag (0401 → ar-SA), as on Windows. */
    if (!LCIDToLocaleName(MAKELCID(wcstoul(lang, NULL, 16), SORT_DEFAULT), tag, LOCALE_NAME_MAX_LENGTH, 0))
        wcscpy(tag, lang);
    swprintf(path, 128, L"%ls\\%ls", UserProfile, tag);

    if (flags & ILOT_UNINSTALL)
    {
        if (!RegOpenKeyExW(HKEY_CURRENT_USER, path, 0, KEY_ALL_ACCESS, &key))
        {
            done = !RegDeleteValueW(key, profile);
            RegCloseKey(key);
        }
        return remove_preload(klid) || done;
    }

    if (!RegCreateKeyExW(HKEY_CURRENT_USER, path, 0, NULL, 0, KEY_ALL_ACCESS, NULL, &key, NULL))
    {
        DWORD order = 1;
        done = !RegSetValueExW(key, profile, 0, REG_DWORD, (const BYTE *)&order, sizeof(order));
        RegCloseKey(key);
    }
    return add_preload(klid) && done;
}
