/*
 * Stand-in for the Windows process and version API off Windows, built into libkernel32.so,
 * libpsapi.so and libversion.so so that Mono finds kernel32, psapi.dll and version.dll.
 * OpenProcess gives the process id as the handle, which CloseHandle lets go; EnumProcessModules(Ex)
 * and GetModuleFileNameEx read /proc/<pid>/maps, one module per mapped file, whose handle is the
 * start address of the file's first mapping. The version functions find no version resource.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>

typedef int BOOL;

void *OpenProcess(uint32_t access, BOOL inherit, uint32_t pid)
{
	char path[64];
	struct stat st;
	snprintf(path, sizeof path, "/proc/%u", pid);
	return stat(path, &st) == 0 ? (void *)(uintptr_t)pid : NULL;
}

BOOL CloseHandle(void *handle)
{
	return handle != NULL;
}

/* Calls found(start, file, context) once per mapped file, in address order; stops when it returns nonzero. */
static int each_module(void *process, int (*found)(uintptr_t, const char *, void *), void *context)
{
	char path[64], line[4096], seen[512][256];
	int count = 0, i;
	FILE *maps;
	snprintf(path, sizeof path, "/proc/%u/maps", (unsigned)(uintptr_t)process);
	if ((maps = fopen(path, "r")) == NULL)
		return -1;
	while (fgets(line, sizeof line, maps) != NULL) {
		char *file = strchr(line, '/');
		unsigned long start;
		if (file == NULL || sscanf(line, "%lx-", &start) != 1)
			continue;
		file[strcspn(file, "\n")] = '\0';
		for (i = 0; i < count && strcmp(seen[i], file) != 0; i++)
			;
		if (i < count || count == 512)
			continue;
		snprintf(seen[count++], sizeof seen[0], "%s", file);
		if (found(start, file, context))
			break;
	}
	fclose(maps);
	return count;
}

struct module_list { void **modules; int capacity, count; };

static int add_module(uintptr_t start, const char *file, void *context)
{
	struct module_list *list = context;
	if (list->count < list->capacity)
		list->modules[list->count] = (void *)start;
	list->count++;
	return 0;
}

BOOL EnumProcessModulesEx(void *process, void **modules, int cb, int *needed, uint32_t filter)
{
	struct module_list list = { modules, cb / (int)sizeof(void *), 0 };
	if (each_module(process, add_module, &list) < 0)
		return 0;
	*needed = list.count * (int)sizeof(void *);
	return 1;
}

BOOL EnumProcessModules(void *process, void **modules, int cb, int *needed)
{
	return EnumProcessModulesEx(process, modules, cb, needed, 3);
}

struct module_name { uintptr_t module; char *name; int size, length; };

static int match_module(uintptr_t start, const char *file, void *context)
{
	struct module_name *wanted = context;
	if (start != wanted->module)
		return 0;
	snprintf(wanted->name, wanted->size, "%s", file);
	wanted->length = (int)strlen(wanted->name);
	return 1;
}

uint32_t GetModuleFileNameEx(void *process, void *module, char *name, int size)
{
	struct module_name wanted = { (uintptr_t)module, name, size, 0 };
	if (size <= 0)
		return 0;
	each_module(process, match_module, &wanted);
	return (uint32_t)wanted.length;
}

int GetFileVersionInfoSizeExW(uint32_t flags, const uint16_t *file, uint32_t *handle)
{
	*handle = 0;
	return 0;
}

BOOL GetFileVersionInfoExW(int flags, const uint16_t *file, uint32_t handle, int length, void *data)
{
	return 0;
}

BOOL VerQueryValue(const void *block, const char *sub_block, void **buffer, uint32_t *length)
{
	*length = 0;
	return 0;
}
