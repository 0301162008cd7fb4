/* Stand-in for the Windows calls that the bar makes: kernel32's GetVolumeInformation, CreateFile,
 * BackupRead, BackupSeek, DeleteFile and CloseHandle, shell32's SHGetFileInfo and User32's
 * DestroyIcon. The local disk is served as one NTFS volume: the named stream "F:name" of file F is
 * kept as the file literally named "F:name" in F's folder. Paths come in Windows form: every '\'
 * is a separator. Handles are Mono's own (System.IO.MonoIO), so that FileStream takes them; the
 * Mono functions come from the mono executable that loads this library. */
#include <ctype.h>
#include <dirent.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

void *mono_get_corlib(void);
void *mono_class_from_name(void *image, const char *name_space, const char *name);
void *mono_method_desc_new(const char *name, int include_namespace);
void *mono_method_desc_search_in_class(void *desc, void *klass);
void mono_method_desc_free(void *desc);
void *mono_domain_get(void);
void *mono_string_new(void *domain, const char *text);
uint16_t *mono_string_chars(void *string);
int mono_string_length(void *string);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);
void *mono_object_unbox(void *obj);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);
int GdipDisposeImage(void *image);

struct shfileinfo
{
	void *hIcon;
	intptr_t iIcon;
	uint32_t dwAttributes;
	char szDisplayName[260];
	char szTypeName[80];
};

/* Calls a static method of System.IO.MonoIO and returns its unboxed result */
static void *monoio(const char *signature, void **args)
{
	void *desc = mono_method_desc_new(signature, 0);
	void *method = mono_method_desc_search_in_class(desc,
		mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO"));
	mono_method_desc_free(desc);
	return mono_object_unbox(mono_runtime_invoke(method, NULL, args, NULL));
}

static char *unix_path(const char *path, char *result)
{
	char *c;
	snprintf(result, PATH_MAX, "%s", path);
	for (c = result; *c; c++)
		if (*c == '\\')
			*c = '/';
	return result;
}

/* Path of stream k of the file behind handle: 0 is its own data, k > 0 the k-th "F:name" beside it */
static int stream_path(intptr_t handle, int k, char *path)
{
	char link[64], file[PATH_MAX], *name;
	struct stat st;
	ssize_t length;
	size_t n;
	DIR *folder;
	struct dirent *entry;

	snprintf(link, sizeof link, "/proc/self/fd/%d", (int)handle);
	if ((length = readlink(link, file, PATH_MAX - 1)) < 0)
		return 0;
	file[length] = 0;
	if (k == 0)
		return stat(strcpy(path, file), &st) == 0 && S_ISREG(st.st_mode);

	name = strrchr(file, '/');
	*name++ = 0;
	n = strlen(name);
	if (n == 0 || !(folder = opendir(*file ? file : "/")))
		return 0;
	while (k > 0 && (entry = readdir(folder)))
		if (strncmp(entry->d_name, name, n) == 0 && entry->d_name[n] == ':' && --k == 0)
			snprintf(path, PATH_MAX, "%s/%s", file, entry->d_name);
	closedir(folder);
	return k == 0;
}

/* The UTF-16 name that Windows gives stream "F:name": ":name:$DATA" */
static void *stream_name(const char *path)
{
	char name[PATH_MAX];
	snprintf(name, sizeof name, "%s:$DATA", strchr(strrchr(path, '/'), ':'));
	return mono_string_new(mono_domain_get(), name);
}

int64_t GetVolumeInformation(const char *root, char *volumeName, uint32_t volumeNameSize,
	uint32_t *serial, uint32_t *maximumComponentLength, uint32_t *flags,
	char *fileSystemName, uint32_t fileSystemNameSize)
{
	char path[PATH_MAX];
	struct stat st;
	int found;

	unix_path(root, path);
	if (strchr(path, ':'))
		*strchr(path, ':') = 0;
	found = stat(path, &st) == 0;
	snprintf(fileSystemName, fileSystemNameSize, "%s", found ? "NTFS" : "");
	return found;
}

intptr_t CreateFile(const char *name, uint32_t access, int share, int security, int mode,
	int flags, int template)
{
	char path[PATH_MAX];
	int rights = (access & 0x80000000 ? 1 : 0) | (access & 0x40000000 ? 2 : 0), error;
	void *args[] = { mono_string_new(mono_domain_get(), unix_path(name, path)),
		&mode, &rights, &share, &flags, &error };

	/* as on NTFS, "F:" with no stream name, or a name with a control character, is not valid */
	for (char *c = path; *c; c++)
		if ((unsigned char)*c < 32 || (*c == ':' && !c[1]))
			return -1;
	return *(intptr_t *)monoio("MonoIO:Open(string,FileMode,FileAccess,FileShare,FileOptions,MonoIOError&)", args);
}

int CloseHandle(intptr_t handle)
{
	int error;
	void *args[] = { &handle, &error };
	return *(uint8_t *)monoio("MonoIO:Close(intptr,MonoIOError&)", args);
}

int DeleteFile(const char *name)
{
	char path[PATH_MAX];
	return unlink(unix_path(name, path)) == 0;
}

/* Context is 2 * (the stream to come) + 1 while the name of the last header is still to be read */
int BackupRead(intptr_t handle, uint8_t *buffer, int bytes, int *read, int abort, int security,
	int *context)
{
	char path[PATH_MAX];
	struct stat st;
	void *name;
	int k = *context / 2;

	*read = 0;
	/* abort ends the reading and releases the context */
	if (abort)
	{
		*context = 0;
		return 1;
	}
	if (*context & 1)
	{
		stream_path(handle, k - 1, path);
		name = stream_name(path);
		*read = 2 * mono_string_length(name) < bytes ? 2 * mono_string_length(name) : bytes;
		memcpy(buffer, mono_string_chars(name), *read);
		*context -= 1;
		return 1;
	}
	if (k == 0 && !stream_path(handle, 0, path))
		k = 1;
	if (!stream_path(handle, k, path) || bytes < 20)
		return 1;

	stat(path, &st);
	int32_t header[5] = { k ? 4 : 1, 0, (int32_t)st.st_size, (int32_t)(st.st_size >> 32),
		k ? 2 * mono_string_length(stream_name(path)) : 0 };
	memcpy(buffer, header, *read = 20);
	*context = 2 * (k + 1) + (k > 0);
	return 1;
}

/* The data of a stream is never handed out: the next read gives the next stream's header */
int BackupSeek(intptr_t handle, int low, int high, int *lowSeeked, int *highSeeked, int *context)
{
	*lowSeeked = low;
	*highSeeked = high;
	*context &= ~1;
	return 1;
}

intptr_t SHGetFileInfo(const char *path, uint32_t attributes, struct shfileinfo *info,
	uint32_t size, uint32_t flags)
{
	const char *extension = strrchr(path, '.');
	int n = 0;

	/* SHGFI_ICON: a blank icon; under Mono an HICON is a libgdiplus bitmap */
	if (flags & 0x100)
		GdipCreateBitmapFromScan0(32, 32, 0, 0x26200A, NULL, &info->hIcon);
	/* SHGFI_TYPENAME: no file type is registered here, so ".xyz" is an "XYZ File" */
	if (flags & 0x400)
	{
		if (extension && extension[1])
			n = snprintf(info->szTypeName, sizeof info->szTypeName, "%s ", extension + 1);
		for (int i = 0; i < n; i++)
			info->szTypeName[i] = toupper(info->szTypeName[i]);
		snprintf(info->szTypeName + n, sizeof info->szTypeName - n, "File");
	}
	return 1;
}

int DestroyIcon(void *icon)
{
	return GdipDisposeImage(icon) == 0;
}
