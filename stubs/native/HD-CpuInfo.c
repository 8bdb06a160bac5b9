/* Stand-in for the product's HD-CpuInfo.dll: GetAmdInfo() returns 0 on an AMD processor, else 1.
 * Built as libHD-CpuInfo.so, which Mono loads for DllImport("HD-CpuInfo.dll"). Reads /proc/cpuinfo. */
#include <stdio.h>
#include <string.h>

int GetAmdInfo(void)
{
    char line[256];
    int ret = 1;
    FILE *f = fopen("/proc/cpuinfo", "r");
    if (f == NULL)
        return 1;
    while (fgets(line, sizeof line, f) != NULL)
    {
        if (strncmp(line, "vendor_id", 9) == 0)
        {
            ret = strstr(line, "AuthenticAMD") != NULL ? 0 : 1;
            break;
        }
    }
    fclose(f);
    return ret;
}
