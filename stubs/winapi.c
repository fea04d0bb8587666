/*
 * Stand-in for the Windows API (setupapi.dll, user32.dll, kernel32.dll) and the USB HID
 * nixie-tube controller, so that NIXIE_CTRL runs on Linux. It is built as all three DLL names
 * and holds only the functions that src/NIXIE_CTRL.cs imports.
 *
 * The HID devices present are the files in the folder named by NIXIE_HID_DIR, in name order:
 * a file's name is the device's hardware ID and its path is the device path. Reports written
 * to a device are appended to its file. The controller answers each read with a report that
 * echoes, in byte 1, the command code of the last report written.
 */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_DATA 13
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define SPDRP_HARDWAREID 1
#define REG_MULTI_SZ 7
#define REPORT_SIZE 65

/* The structures as NIXIE_CTRL.cs declares them. */
typedef struct { uint32_t cbSize; uint8_t InterfaceClassGuid[16]; uint32_t Flags; uint32_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t cbSize; uint8_t ClassGuid[16]; uint32_t DevInst; uint32_t Reserved; } SP_DEVINFO_DATA;

typedef struct { int count; char **names; char *dir; } DEVICE_SET;

static int by_name(const void *a, const void *b)
{
	return strcmp(*(char *const *)a, *(char *const *)b);
}

/* UTF-8 text as UTF-16LE with a terminating 0, in a new buffer; its size in bytes goes to size. */
static char *utf16(const char *text, uint32_t *size)
{
	size_t in_left = strlen(text) + 1, out_left = in_left * 4;
	char *out = malloc(out_left), *in = (char *)text, *end = out;
	iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
	iconv(cd, &in, &in_left, &end, &out_left);
	iconv_close(cd);
	*size = (uint32_t)(end - out);
	return out;
}

/* Writes text as UTF-16 into buffer when it fits; else sets the size it needs and fails with 122. */
static int give_text(const char *text, uint32_t offset, uint32_t extra, uint8_t *buffer, uint32_t buffer_size, uint32_t *required)
{
	uint32_t size;
	char *wide = utf16(text, &size);
	int fits = buffer != NULL && offset + size + extra <= buffer_size;
	if (required != NULL)
		*required = offset + size + extra;
	if (fits) {
		memcpy(buffer + offset, wide, size);
		memset(buffer + offset + size, 0, extra);
	}
	free(wide);
	errno = fits ? 0 : ERROR_INSUFFICIENT_BUFFER;
	return fits;
}

void *SetupDiGetClassDevs(const void *ClassGuid, void *Enumerator, void *hwndParent, uint32_t Flags)
{
	DEVICE_SET *set = calloc(1, sizeof(DEVICE_SET));
	const char *dir = getenv("NIXIE_HID_DIR");
	DIR *d = dir != NULL ? opendir(dir) : NULL;
	struct dirent *e;
	set->dir = strdup(dir != NULL ? dir : "");
	while (d != NULL && (e = readdir(d)) != NULL) {
		if (e->d_name[0] == '.')
			continue;
		set->names = realloc(set->names, (set->count + 1) * sizeof(char *));
		set->names[set->count++] = strdup(e->d_name);
	}
	if (d != NULL)
		closedir(d);
	qsort(set->names, set->count, sizeof(char *), by_name);
	errno = 0;
	return set;
}

int SetupDiDestroyDeviceInfoList(DEVICE_SET *set)
{
	for (int i = 0; i < set->count; i++)
		free(set->names[i]);
	free(set->names);
	free(set->dir);
	free(set);
	errno = 0;
	return 1;
}

int SetupDiEnumDeviceInterfaces(DEVICE_SET *set, void *DeviceInfoData, const uint8_t *InterfaceClassGuid, uint32_t MemberIndex, SP_DEVICE_INTERFACE_DATA *data)
{
	if (MemberIndex >= (uint32_t)set->count) {
		errno = ERROR_NO_MORE_ITEMS;
		return 0;
	}
	memcpy(data->InterfaceClassGuid, InterfaceClassGuid, 16);
	data->Flags = 1;
	data->Reserved = MemberIndex;
	errno = 0;
	return 1;
}

int SetupDiEnumDeviceInfo(DEVICE_SET *set, uint32_t MemberIndex, SP_DEVINFO_DATA *data)
{
	if (MemberIndex >= (uint32_t)set->count) {
		errno = ERROR_NO_MORE_ITEMS;
		return 0;
	}
	data->DevInst = MemberIndex;
	errno = 0;
	return 1;
}

/* The hardware ID is a REG_MULTI_SZ: the ID, then an empty string ending the list. */
int SetupDiGetDeviceRegistryProperty(DEVICE_SET *set, SP_DEVINFO_DATA *data, uint32_t Property, uint32_t *PropertyRegDataType, uint8_t *PropertyBuffer, uint32_t PropertyBufferSize, uint32_t *RequiredSize)
{
	if (Property != SPDRP_HARDWAREID || data->DevInst >= (uint32_t)set->count) {
		errno = ERROR_INVALID_DATA;
		return 0;
	}
	*PropertyRegDataType = REG_MULTI_SZ;
	return give_text(set->names[data->DevInst], 0, 2, PropertyBuffer, PropertyBufferSize, RequiredSize);
}

/*
 * The device path goes right after the 4-byte cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA. cbSize
 * must be the size of the structure's header: 8 in a 64-bit process, where it is padded, else 6.
 */
int SetupDiGetDeviceInterfaceDetail(DEVICE_SET *set, SP_DEVICE_INTERFACE_DATA *data, uint8_t *DeviceInterfaceDetailData, uint32_t DeviceInterfaceDetailDataSize, uint32_t *RequiredSize, void *DeviceInfoData)
{
	char *path;
	int ok;
	if (DeviceInterfaceDetailData != NULL && *(uint32_t *)DeviceInterfaceDetailData != (sizeof(void *) == 8 ? 8 : 6)) {
		errno = ERROR_INVALID_USER_BUFFER;
		return 0;
	}
	if (data->Reserved >= (uint32_t)set->count) {
		errno = ERROR_INVALID_DATA;
		return 0;
	}
	path = malloc(strlen(set->dir) + strlen(set->names[data->Reserved]) + 2);
	strcat(strcat(strcpy(path, set->dir), "/"), set->names[data->Reserved]);
	ok = give_text(path, 4, 0, DeviceInterfaceDetailData, DeviceInterfaceDetailDataSize, RequiredSize);
	free(path);
	return ok;
}

void *RegisterDeviceNotification(void *hRecipient, void *NotificationFilter, uint32_t Flags)
{
	static int registration;
	errno = 0;
	return &registration;
}

/* The handle is a file descriptor, which SafeFileHandle closes on Linux, opened with the access asked for. */
intptr_t CreateFile(const uint16_t *lpFileName, uint32_t dwDesiredAccess, uint32_t dwShareMode, void *lpSecurityAttributes, uint32_t dwCreationDisposition, uint32_t dwFlagsAndAttributes, void *hTemplateFile)
{
	char name[4096], *in = (char *)lpFileName, *out = name;
	size_t in_left = 0, out_left = sizeof(name) - 1;
	int fd;
	iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
	while (lpFileName[in_left / 2] != 0)
		in_left += 2;
	iconv(cd, &in, &in_left, &out, &out_left);
	iconv_close(cd);
	*out = 0;
	fd = open(name, ((dwDesiredAccess & GENERIC_WRITE) == 0 ? O_RDONLY : (dwDesiredAccess & GENERIC_READ) == 0 ? O_WRONLY : O_RDWR) | O_APPEND);
	if (fd < 0)
		return -1;
	errno = 0;
	return fd;
}

int WriteFile(intptr_t hFile, const void *lpBuffer, uint32_t nNumberOfBytesToWrite, uint32_t *lpNumberOfBytesWritten, void *lpOverlapped)
{
	ssize_t n = write((int)hFile, lpBuffer, nNumberOfBytesToWrite);
	if (n < 0)
		return 0;
	*lpNumberOfBytesWritten = (uint32_t)n;
	errno = 0;
	return 1;
}

int ReadFile(intptr_t hFile, uint8_t *lpBuffer, uint32_t nNumberOfBytesToRead, uint32_t *lpNumberOfBytesRead, void *lpOverlapped)
{
	uint8_t report[REPORT_SIZE] = { 0 }, last[REPORT_SIZE];
	struct stat st;
	uint32_t n = nNumberOfBytesToRead < REPORT_SIZE ? nNumberOfBytesToRead : REPORT_SIZE;
	if ((fcntl((int)hFile, F_GETFL) & O_ACCMODE) == O_WRONLY) {
		errno = ERROR_ACCESS_DENIED;
		return 0;
	}
	if (fstat((int)hFile, &st) != 0)
		return 0;
	if (st.st_size >= REPORT_SIZE && pread((int)hFile, last, REPORT_SIZE, st.st_size - REPORT_SIZE) == REPORT_SIZE)
		report[1] = last[1];
	memcpy(lpBuffer, report, n);
	*lpNumberOfBytesRead = n;
	errno = 0;
	return 1;
}
