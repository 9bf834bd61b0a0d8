/* Physical memory figures of the machine. */
#include <stdio.h>
#include "native.h"

#ifdef _WIN32
#include <windows.h>

static uint64_t memory_status(int available)
{
	MEMORYSTATUSEX status;
	status.dwLength = sizeof(status);
	if (!GlobalMemoryStatusEx(&status))
	{
		return 0;
	}
	return available ? status.ullAvailPhys : status.ullTotalPhys;
}
#else
#include <unistd.h>

static uint64_t memory_status(int available)
{
	if (available)
	{
		/* MemAvailable counts the caches the kernel can give back, as Windows does. */
		FILE *meminfo = fopen("/proc/meminfo", "r");
		char line[256];
		unsigned long long kilobytes;
		while (meminfo != NULL && fgets(line, sizeof(line), meminfo) != NULL)
		{
			if (sscanf(line, "MemAvailable: %llu kB", &kilobytes) == 1)
			{
				fclose(meminfo);
				return (uint64_t)kilobytes * 1024;
			}
		}
		if (meminfo != NULL)
		{
			fclose(meminfo);
		}
		return (uint64_t)sysconf(_SC_AVPHYS_PAGES) * (uint64_t)sysconf(_SC_PAGESIZE);
	}
	return (uint64_t)sysconf(_SC_PHYS_PAGES) * (uint64_t)sysconf(_SC_PAGESIZE);
}
#endif

EXPORT uint64_t MEM_GetTotalPhysicalMemory(void)
{
	return memory_status(0);
}

EXPORT uint64_t MEM_GetAvailablePhysicalMemory(void)
{
	return memory_status(1);
}
