/* Stand-in for the Windows API subset (kernel32, shell32) that iPodNet calls, for Linux under
 * Mono. iPodNet.dll.config maps kernel32, kernel32.dll and shell32.dll to this library. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <link.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include "utf16.h"

/* A library stays mapped after its last FreeLibrary: Mono keeps its marshalling wrappers by
 * function address, so no other library may be loaded at that address later. */
void *LoadLibrary(const char *name) { return dlopen(name, RTLD_NOW | RTLD_LOCAL | RTLD_NODELETE); }

/* Only a library that is already loaded; the reference that RTLD_NOLOAD takes is given back. */
void *GetModuleHandle(const char *name) {
	void *h = dlopen(name, RTLD_NOW | RTLD_NOLOAD);
	if (h)
		dlclose(h);
	return h;
}

/* A handle that is no loaded library is refused, as Windows does. */
int FreeLibrary(void *h) {
	struct link_map *m = NULL;
	dlinfo(dlopen(NULL, RTLD_NOW), RTLD_DI_LINKMAP, &m);
	for (; m; m = m->l_next)
		if ((void *)m == h)
			return dlclose(h) == 0;
	return 0;
}

void *GetProcAddress(void *h, const char *name) { return h ? dlsym(h, name) : NULL; }

static char *trim(char *s) {
	char *e;
	while (*s == ' ' || *s == '\t') s++;
	for (e = s + strlen(s); e > s && strchr(" \t\r\n", e[-1]); ) *--e = 0;
	return s;
}

/* Reads key=value of [section] from an ini file; the default where the file or key is missing. */
int GetPrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *def,
		uint16_t *buffer, int size, const uint16_t *file) {
	char sec[256], k[256], path[4096], line[4096], *value = NULL;
	char found[4096] = "";
	int in = 0;
	FILE *f;
	to_utf8(section, sec, sizeof sec);
	to_utf8(key, k, sizeof k);
	to_utf8(file, path, sizeof path);
	if ((f = fopen(path, "r"))) {
		while (!value && fgets(line, sizeof line, f)) {
			char *l = trim(line), *eq;
			if (*l == '[') {
				char *end = strchr(l, ']');
				if (end) *end = 0;
				in = strcasecmp(trim(l + 1), sec) == 0;
			} else if (in && (eq = strchr(l, '='))) {
				*eq = 0;
				if (strcasecmp(trim(l), k) == 0)
					value = strcpy(found, trim(eq + 1));
			}
		}
		fclose(f);
	}
	if (value)
		return to_utf16((const unsigned char *)value, buffer, size);
	to_utf8(def, found, sizeof found);
	return to_utf16((const unsigned char *)found, buffer, size);
}

/* Mirrors SHELLEXECUTEINFO as iPodNet declares it (strings as Mono marshals them on Linux). */
typedef struct {
	int cbSize;
	unsigned fMask;
	intptr_t hwnd;
	const char *lpVerb, *lpFile, *lpParameters, *lpDirectory;
	int nShow;
	intptr_t hInstApp, lpIDList;
	const char *lpClass;
	intptr_t hkeyClass;
	unsigned dwHotKey;
	intptr_t hIcon, hProcess;
} SHELLEXECUTEINFO;

/* Only the "properties" verb: prints the path, size and last write of the file or folder. */
int ShellExecuteEx(SHELLEXECUTEINFO *info) {
	struct stat st;
	char when[64];
	if (!info->lpVerb || strcmp(info->lpVerb, "properties") || !info->lpFile || stat(info->lpFile, &st))
		return 0;
	strftime(when, sizeof when, "%Y-%m-%d %H:%M:%S", localtime(&st.st_mtime));
	printf("Properties of %s: %s, %lld bytes, last written %s\n", info->lpFile,
		S_ISDIR(st.st_mode) ? "folder" : "file", (long long)st.st_size, when);
	fflush(stdout);
	info->hInstApp = 42;
	return 1;
}
