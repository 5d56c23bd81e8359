/* Stand-in for Windows' msi.dll, built as libmsi.dll.so for Mono's DllImport("msi.dll"): the four functions the installer
   declares. Packages are read with msitools' libmsi; a product is installed once the msiexec.exe stand-in recorded it. */
#include <libmsi.h>
#include <string.h>

static GPtrArray *packages;

unsigned MsiOpenPackage(const gunichar2 *path, unsigned *handle)
{
    char *name = g_utf16_to_utf8(path, -1, NULL, NULL, NULL);
    LibmsiDatabase *database = libmsi_database_new(name, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
    g_free(name);
    if (!database) return 1619; /* ERROR_INSTALL_PACKAGE_OPEN_FAILED */
    if (!packages) packages = g_ptr_array_new();
    g_ptr_array_add(packages, database);
    *handle = packages->len;
    return 0;
}

static LibmsiDatabase *package(unsigned handle)
{
    return packages && handle > 0 && handle <= packages->len ? g_ptr_array_index(packages, handle - 1) : NULL;
}

unsigned MsiGetProperty(unsigned handle, const gunichar2 *name, gunichar2 *value, unsigned *length)
{
    if (!package(handle)) return 6; /* ERROR_INVALID_HANDLE */
    char *property = g_utf16_to_utf8(name, -1, NULL, NULL, NULL);
    char *sql = g_strdup_printf("SELECT `Value` FROM `Property` WHERE `Property` = '%s'", property);
    LibmsiQuery *query = libmsi_query_new(package(handle), sql, NULL);
    LibmsiRecord *record = query && libmsi_query_execute(query, NULL, NULL) ? libmsi_query_fetch(query, NULL) : NULL;
    char *text = record ? libmsi_record_get_string(record, 1) : g_strdup("");
    glong count;
    gunichar2 *wide = g_utf8_to_utf16(text, -1, NULL, &count, NULL);
    unsigned result = (unsigned)count < *length ? 0 : 234; /* ERROR_MORE_DATA */
    if (!result) memcpy(value, wide, (count + 1) * sizeof(gunichar2));
    *length = count;
    g_free(wide); g_free(text); g_free(sql); g_free(property);
    if (record) g_object_unref(record);
    if (query) g_object_unref(query);
    return result;
}

int MsiQueryProductState(const gunichar2 *product)
{
    char *code = g_utf16_to_utf8(product, -1, NULL, NULL, NULL);
    char *record = g_build_filename(g_get_user_data_dir(), "Windows Installer", code, NULL);
    int state = g_file_test(record, G_FILE_TEST_EXISTS) ? 5 : -1; /* INSTALLSTATE_DEFAULT, INSTALLSTATE_UNKNOWN */
    g_free(record); g_free(code);
    return state;
}

unsigned MsiCloseHandle(unsigned handle)
{
    if (!package(handle)) return 6;
    g_object_unref(package(handle));
    g_ptr_array_index(packages, handle - 1) = NULL;
    return 0;
}
