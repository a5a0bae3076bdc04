/*
 * Stand-in for the SuperPro dongle driver library sx32w.dll (the hardware key and its driver
 * cannot be had here). It answers the calls the Superpro wrapper of 020 makes the way the driver
 * answers on a machine with no key attached: the packet formats and the API initialises, and the
 * search for a key unit finds none (SP_UNIT_NOT_FOUND), so no key number is ever read.
 */
#include <stdint.h>
#include <string.h>

#define SP_SUCCESS            0
#define SP_INVALID_PACKET     2
#define SP_UNIT_NOT_FOUND     3
#define SP_PACKET_TOO_SMALL   15
#define SP_INIT_NOT_CALLED    57

#define SPRO_APIPACKET_SIZE   1028
#define PACKET_FORMATTED      0x5350u   /* marker in the packet's first word */
#define PACKET_INITIALIZED    0x4E49u   /* marker in the packet's second word */

static uint16_t word(const unsigned char *packet, int i)
{
	uint16_t v;
	memcpy(&v, packet + 2 * i, 2);
	return v;
}

static void set_word(unsigned char *packet, int i, uint16_t v)
{
	memcpy(packet + 2 * i, &v, 2);
}

uint16_t RNBOsproFormatPacket(unsigned char *packet, uint32_t packetSize)
{
	if (packet == 0)
		return SP_INVALID_PACKET;
	if (packetSize < SPRO_APIPACKET_SIZE)
		return SP_PACKET_TOO_SMALL;
	memset(packet, 0, packetSize);
	set_word(packet, 0, PACKET_FORMATTED);
	return SP_SUCCESS;
}

uint16_t RNBOsproInitialize(unsigned char *packet)
{
	if (packet == 0 || word(packet, 0) != PACKET_FORMATTED)
		return SP_INVALID_PACKET;
	set_word(packet, 1, PACKET_INITIALIZED);
	return SP_SUCCESS;
}

static uint16_t check(const unsigned char *packet)
{
	if (packet == 0 || word(packet, 0) != PACKET_FORMATTED)
		return SP_INVALID_PACKET;
	if (word(packet, 1) != PACKET_INITIALIZED)
		return SP_INIT_NOT_CALLED;
	return SP_SUCCESS;
}

uint16_t RNBOsproCheckTerminalService(unsigned char *packet, int termserv)
{
	(void)termserv;
	return check(packet);
}

uint16_t RNBOsproSetContactServer(unsigned char *packet, const char *serverName)
{
	(void)serverName;
	return check(packet);
}

/* No key is attached to this machine: the search finds no unit. */
uint16_t RNBOsproFindFirstUnit(unsigned char *packet, uint16_t developerID)
{
	uint16_t rc = check(packet);
	(void)developerID;
	return rc != SP_SUCCESS ? rc : SP_UNIT_NOT_FOUND;
}

uint16_t RNBOsproRead(unsigned char *packet, uint16_t address, uint16_t *data)
{
	uint16_t rc = check(packet);
	(void)address;
	(void)data;
	return rc != SP_SUCCESS ? rc : SP_UNIT_NOT_FOUND;
}

uint16_t RNBOsproReleaseLicense(unsigned char *packet, uint16_t address, uint16_t *numSubLic)
{
	uint16_t rc = check(packet);
	(void)address;
	(void)numSubLic;
	return rc != SP_SUCCESS ? rc : SP_UNIT_NOT_FOUND;
}
