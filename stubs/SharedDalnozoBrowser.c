/* Stand-in für DalnozoTickers SharedDalnozoBrowser.dll und für PostMessageA aus user32.dll.
   Die Werte liegen in einer Datei, die MAP_SHARED eingeblendet wird (Pfad aus DALNOZO_SHARED,
   sonst /tmp/SharedDalnozoBrowser), so dass alle Prozesse dieselben Werte sehen.
   Gebaut als libSharedDalnozoBrowser.so und libuser32.so (siehe stubs/DalnozoTicker). */
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

typedef struct
{
	int handle, dalnozoStatus, browser1Status;
	char name[256], server[256], message[256];
} Shared;

static Shared *shared(void)
{
	static Shared *s;
	if (!s)
	{
		const char *path = getenv("DALNOZO_SHARED");
		int fd = open(path ? path : "/tmp/SharedDalnozoBrowser", O_RDWR | O_CREAT, 0666);
		if (fd < 0 || ftruncate(fd, sizeof(Shared)) < 0) abort();
		s = mmap(NULL, sizeof(Shared), PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
		close(fd);
	}
	return s;
}

int getHandle(void) { return shared()->handle; }
/* ein neues Fenster: die Nachricht an das alte ist vergessen */
void setHandle(int data) { shared()->handle = data; shared()->message[0] = 0; }
int getDalnozoStatus(void) { return shared()->dalnozoStatus; }
void setDalnozoStatus(int data) { shared()->dalnozoStatus = data; }
int getBrowser1Status(void) { return shared()->browser1Status; }
void setBrowser1Status(int data) { shared()->browser1Status = data; }
/* Zeichenketten an .NET sind malloc-Kopien: Mono gibt sie frei */
char *getName(void) { return strdup(shared()->name); }
void setName(const char *data) { snprintf(shared()->name, sizeof shared()->name, "%s", data); }
char *getServer(void) { return strdup(shared()->server); }
void setServer(const char *data) { snprintf(shared()->server, sizeof shared()->server, "%s", data); }
char *getMessage(void) { return strdup(shared()->message); }

int PostMessageA(int hwnd, int msg, int wParam, int lParam)
{
	snprintf(shared()->message, sizeof shared()->message, "Nachricht an %d: 0x%X, %d, %d", hwnd, msg, wParam, lParam);
	return 1;
}
