/*
 * Stand-in for "shim", the product's native TLS library that ships beside the executable on
 * Windows and is not part of this repository. It holds only the calls that the tests reach while
 * the application starts (003_Shared/src/Ssl/SslWrapper.cs); tests/Tests.csproj builds it as
 * libshim.so next to the tests.
 */
#include <stdlib.h>
#include <string.h>

typedef void (*shim_log_callback)(const char *output);

static shim_log_callback log_callback;

/* The runtime frees a returned string, so it gets its own copy. */
const char *shim_get_ssl_version(void)
{
    return strdup("shim stand-in");
}

/* Multi-user mode needs WinpkFilter.dll, which no machine but Windows has: NO_DLL. */
int shim_mum_enable(void)
{
    return -2;
}

void shim_set_log_callback(shim_log_callback callback, int level)
{
    log_callback = callback;
}
