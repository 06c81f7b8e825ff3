/* Stand-in for AutoCAD's native userdata.dll: the name of the product that runs and whether this is
   a secondary install, under the (MSVC-decorated) names that NativeMethods.cs imports, and a setter
   that the host program calls. Built with tcc, which exports the decorated names as written. */
#include <stdbool.h>
#include <stdint.h>

static uint16_t product[100] = { 'A', 'C', 'A', 'D', 0 };
static bool secondary;

/* Writes the product name into the buffer as UTF-16 and returns its length. */
uint32_t acudGetCurrentProduct(uint16_t *buffer, uint32_t size, bool flag) __asm__("?acudGetCurrentProduct@@YAIPEA_WK_N@Z");
uint32_t acudGetCurrentProduct(uint16_t *buffer, uint32_t size, bool flag)
{
    uint32_t n = 0;
    for (; n + 1 < size && product[n]; n++)
        buffer[n] = product[n];
    if (size > 0)
        buffer[n] = 0;
    return n;
}

bool acudIsSecondaryInstall(void) __asm__("?acudIsSecondaryInstall@@YA_NXZ");
bool acudIsSecondaryInstall(void)
{
    return secondary;
}

void acudSetCurrentProduct(const uint16_t *name, bool isSecondary)
{
    int n = 0;
    for (; n < 99 && name[n]; n++)
        product[n] = name[n];
    product[n] = 0;
    secondary = isSecondary;
}
