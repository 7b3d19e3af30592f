/*
 * Stand-in for the native BSL USB library and the device in BSL mode, which these machines lack.
 * The devices plugged in are the setting BSL_USB_DEVICES, comma-separated hex VID:PID pairs
 * (such as 2047:0200,2047:0200); unset means none. The opened device is a 20-bit memory space
 * that unlocking the BSL erases to 0xFF. Each function answers 0 on success, non-zero otherwise.
 */
#include <stdlib.h>
#include <string.h>

#define MEMORY_SIZE 0x100000UL

static void *notifiedWindow;
static int deviceOpen;
static unsigned char memory[MEMORY_SIZE];

unsigned char BSL_RegisterUSBDeviceNotification(void *hWnd)
{
    if (hWnd == NULL)
        return 1;
    notifiedWindow = hWnd;
    return 0;
}

unsigned char BSL_UnRegisterUSBDeviceNotification(void)
{
    notifiedWindow = NULL;
    return 0;
}

unsigned int BSL_NumOfUSBDevices(unsigned short VID, unsigned short PID)
{
    const char *entry = getenv("BSL_USB_DEVICES");
    unsigned int count = 0;
    while (entry != NULL && *entry != '\0') {
        char *end;
        unsigned long vid = strtoul(entry, &end, 16);
        if (*end == ':' && vid == VID && strtoul(end + 1, &end, 16) == PID && (*end == ',' || *end == '\0'))
            count++;
        entry = strchr(entry, ',');
        if (entry != NULL)
            entry++;
    }
    return count;
}

unsigned char BSL_OpenUSBDevice(unsigned short VID, unsigned short PID, unsigned char *deviceIndex)
{
    char *end;
    unsigned long index = strtoul((const char *)deviceIndex, &end, 10);
    if (*deviceIndex == '\0' || *end != '\0' || index >= BSL_NumOfUSBDevices(VID, PID))
        return 1;
    memset(memory, 0xFF, MEMORY_SIZE);
    deviceOpen = 1;
    return 0;
}

static int inMemory(unsigned int address, unsigned short length)
{
    return deviceOpen && (unsigned long)address + length <= MEMORY_SIZE;
}

unsigned char BSL_RX_DataBlock(unsigned int address, unsigned char *data, unsigned short length)
{
    if (!inMemory(address, length))
        return 1;
    memcpy(memory + address, data, length);
    return 0;
}

unsigned char BSL_CRC_Check(unsigned int address, unsigned short length, unsigned short *crc)
{
    if (!inMemory(address, length))
        return 1;
    /* CRC-16, polynomial 0x1021, from 0xFFFF, most significant bit first */
    *crc = 0xFFFF;
    for (unsigned long i = address; i < (unsigned long)address + length; i++) {
        *crc ^= (unsigned short)(memory[i] << 8);
        for (int bit = 0; bit < 8; bit++)
            *crc = (*crc & 0x8000) ? (unsigned short)((*crc << 1) ^ 0x1021) : (unsigned short)(*crc << 1);
    }
    return 0;
}

unsigned char BSL_LoadPC(unsigned int address)
{
    if (!deviceOpen)
        return 1;
    /* the firmware starts at address and the device leaves BSL mode */
    deviceOpen = 0;
    return 0;
}
