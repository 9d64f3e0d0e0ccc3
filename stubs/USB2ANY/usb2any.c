/*
 * Stand-in for USB2ANY_64.dll, the native driver of the USB2ANY adapter (P/Invoke in
 * Common/src/USB2ANY/U2A64.cs). The driver and the adapter cannot be had on these machines,
 * so this small library plays one adapter with no hardware behind it, written only from its
 * callers in Common (USB2ANY/USB2ANY.cs, USB2ANY/USB2ANY.Interface.cs). It has only the entry
 * points those callers use. Return codes are those of ErrorCode in USB2ANY/USB2ANY_Enums.cs: 0 or a
 * byte count (or the byte read) on success, a negative code on failure.
 *
 * What it holds, so that what is written can be read back:
 * - I2C: behind every slave address (7-bit: 0x00-0x77, 10-bit: up to 0x3FF) a target with 16-bit
 *   register addresses and 8-bit registers: a raw write is two address bytes then data bytes
 *   stored from that address on; a raw read goes on from where the last access stopped.
 * - SPI: behind every chip select a target whose frame (as long as the chip-select type set by
 *   u2aSPI_Control) is one command byte (bit 7 set = read, bits 6-0 = register) and then the
 *   register's data bytes. Full duplex: the buffer comes back with what the target shifted out,
 *   zeros except the register's data bytes in a read frame.
 * - SMBus: behind every slave address 128 byte registers; the command code's low 7 bits name the
 *   register (USB2ANY sets bit 7 for byte access); a block read starts with the byte count.
 * - GPIO: 13 pins; a pin reads its driven level as output, high with pull-up, low with pull-down.
 * Built on Linux with: gcc -shared -fPIC -o <dir>/USB2ANY_64.dll stubs/USB2ANY/usb2any.c
 */
#include <stdint.h>
#include <stdlib.h>

enum
{
	ERR_OK = 0,
	ERR_COM_PORT_IS_OPEN = -8,
	ERR_DEVICE_NOT_FOUND = -12,
	ERR_INVALID_HANDLE = -24,
	ERR_PARAM_OUT_OF_RANGE = -26,
	ERR_I2C_ADDR_NAK = -44,
	ERR_I2C_NO_PULLUP_POWER = -54,
	ERR_SPI_INIT_ERROR = -60,
};

#define HANDLE 1
#define PINS 13

static const char serial_number[] = "U2A-STANDIN-0";
static int is_open;
static int power_3v3;
static int i2c_ten_bit;
static unsigned char *i2c_regs[1024];
static uint16_t i2c_pointer[1024];
static int spi_frame = -1;
static unsigned char spi_regs[PINS][128][48];
static unsigned char smbus_regs[128][128];
static int gpio_function[PINS], gpio_out[PINS], gpio_level[PINS];

static int bad_handle(int handle)
{
	return !is_open || handle != HANDLE;
}

static int i2c_nak(uint16_t address)
{
	return address > (i2c_ten_bit ? 0x3FF : 0x77);
}

int u2aFindControllers(void)
{
	return 1;
}

int u2aGetSerialNumber(int index, uint16_t *serialNumber)
{
	if (index != 0)
		return ERR_DEVICE_NOT_FOUND;
	int i = 0;
	for (; serial_number[i]; i++)
		serialNumber[i] = (uint16_t)serial_number[i];
	serialNumber[i] = 0;
	return ERR_OK;
}

int u2aOpen(const char *serialNumber)
{
	for (int i = 0; serialNumber[i] || serial_number[i]; i++)
		if (serialNumber[i] != serial_number[i])
			return ERR_DEVICE_NOT_FOUND;
	if (is_open)
		return ERR_COM_PORT_IS_OPEN;
	is_open = 1;
	return HANDLE;
}

int u2aClose(int handle)
{
	if (bad_handle(handle))
		return ERR_INVALID_HANDLE;
	is_open = 0;
	return ERR_OK;
}

int u2aLED_SetState(int handle, int state, int blinkCode)
{
	if (bad_handle(handle))
		return ERR_INVALID_HANDLE;
	if (state < 0 || state > 4 || blinkCode < 0 || blinkCode > 6)
		return ERR_PARAM_OUT_OF_RANGE;
	return ERR_OK;
}

int u2aPower_Enable(int handle, int power3V3, int power5V0, int powerAdj)
{
	if (bad_handle(handle))
		return ERR_INVALID_HANDLE;
	if (power3V3 < 0 || power3V3 > 2 || power5V0 < 0 || power5V0 > 2 || powerAdj < 0 || powerAdj > 2)
		return ERR_PARAM_OUT_OF_RANGE;
	if (power3V3 != 2)
		power_3v3 = power3V3;
	return ERR_OK;
}

/* GPIO */

int u2aGPIO_WriteControl(int handle, int f0, int f1, int f2, int f3, int f4, int f5, int f6,
	int f7, int f8, int f9, int f10, int f11, int f12)
{
	int f[PINS] = { f0, f1, f2, f3, f4, f5, f6, f7, f8, f9, f10, f11, f12 };
	if (bad_handle(handle))
		return ERR_INVALID_HANDLE;
	for (int i = 0; i < PINS; i++)
		if (f[i] < 0 || f[i] > 4)
			return ERR_PARAM_OUT_OF_RANGE;
	for (int i = 0; i < PINS; i++)
	{
		if (f[i] != 0)
			gpio_function[i] = f[i];
		if (gpio_function[i] == 1)
			gpio_level[i] = gpio_out[i];
		else if (gpio_function[i] == 3 || gpio_function[i] == 4)
			gpio_level[i] = gpio_function[i] == 3;
	}
	return ERR_OK;
}

int u2aGPIO_WriteState(int handle, int s0, int s1, int s2, int s3, int s4, int s5, int s6,
	int s7, int s8, int s9, int s10, int s11, int s12)
{
	int s[PINS] = { s0, s1, s2, s3, s4, s5, s6, s7, s8, s9, s10, s11, s12 };
	if (bad_handle(handle))
		return ERR_INVALID_HANDLE;
	for (int i = 0; i < PINS; i++)
		if (s[i] < 0 || s[i] > 2)
			return ERR_PARAM_OUT_OF_RANGE;
	for (int i = 0; i < PINS; i++)
	{
		if (s[i] != 0)
			gpio_out[i] = s[i] == 2;
		if (gpio_function[i] == 1)
			gpio_level[i] = gpio_out[i];
	}
	return ERR_OK;
}

int u2aGPIO_ReadState(int handle, unsigned char nBytes, unsigned char *data)
{
	if (bad_handle(handle))
		return ERR_INVALID_HANDLE;
	for (int i = 0; i < nBytes; i++)
		data[i] = i < PINS ? (unsigned char)gpio_level[i] : 0;
	return nBytes;
}

/* I2C */

int u2aI2C_Control(int handle, int speed, int addressLength, int pullUps)
{
	if (bad_handle(handle))
		return ERR_INVALID_HANDLE;
	if (speed < 0 || speed > 2 || addressLength < 0 || addressLength > 1 || pullUps < 0 || pullUps > 1)
		return ERR_PARAM_OUT_OF_RANGE;
	if (pullUps && !power_3v3)
		return ERR_I2C_NO_PULLUP_POWER;
	i2c_ten_bit = addressLength;
	return ERR_OK;
}

static unsigned char *i2c_target(uint16_t address)
{
	if (!i2c_regs[address])
		i2c_regs[address] = calloc(65536, 1);
	return i2c_regs[address];
}

int u2aI2C_RawWrite(int handle, uint16_t address, unsigned char nBytes, const unsigned char *data)
{
	if (bad_handle(handle))
		return ERR_INVALID_HANDLE;
	if (i2c_nak(address))
		return ERR_I2C_ADDR_NAK;
	unsigned char *regs = i2c_target(address);
	if (nBytes >= 2)
		i2c_pointer[address] = (uint16_t)(data[0] << 8 | data[1]);
	for (int i = 2; i < nBytes; i++)
		regs[i2c_pointer[address]++] = data[i];
	return nBytes;
}

int u2aI2C_RawRead(int handle, uint16_t address, unsigned char nBytes, unsigned char *data)
{
	if (bad_handle(handle))
		return ERR_INVALID_HANDLE;
	if (i2c_nak(address))
		return ERR_I2C_ADDR_NAK;
	unsigned char *regs = i2c_target(address);
	for (int i = 0; i < nBytes; i++)
		data[i] = regs[i2c_pointer[address]++];
	return nBytes;
}

int u2aI2C_InternalRead(int handle, uint16_t address, uint16_t internalAddress, unsigned char intAddrSize,
	uint16_t nBytes, unsigned char *data)
{
	if (bad_handle(handle))
		return ERR_INVALID_HANDLE;
	if (i2c_nak(address))
		return ERR_I2C_ADDR_NAK;
	if (intAddrSize < 1 || intAddrSize > 2)
		return ERR_PARAM_OUT_OF_RANGE;
	unsigned char *regs = i2c_target(address);
	i2c_pointer[address] = internalAddress;
	for (int i = 0; i < nBytes; i++)
		data[i] = regs[i2c_pointer[address]++];
	return nBytes;
}

/* SPI */

int u2aSPI_Control(int handle, int clockPhase, int clockPolarity, int bitDirection, int characterLength,
	int csType, int csPolarity, int dividerHigh, int dividerLow)
{
	if (bad_handle(handle))
		return ERR_INVALID_HANDLE;
	if (clockPhase < 0 || clockPhase > 1 || clockPolarity < 0 || clockPolarity > 1 || bitDirection < 0 || bitDirection > 1
		|| characterLength < 0 || characterLength > 1 || csPolarity < 0 || csPolarity > 1
		|| dividerHigh < 0 || dividerHigh > 255 || dividerLow < 0 || dividerLow > 255 || (dividerHigh | dividerLow) == 0)
		return ERR_PARAM_OUT_OF_RANGE;
	switch (csType)
	{
		case 0: spi_frame = 1; break;   /* with every byte */
		case 2: spi_frame = 2; break;   /* with every word */
		case 6: spi_frame = 3; break;   /* every three */
		case 5: spi_frame = 4; break;   /* every four */
		case 1: case 3: case 255: spi_frame = 0; break;   /* the whole packet is one frame */
		default: return ERR_PARAM_OUT_OF_RANGE;
	}
	return ERR_OK;
}

int u2aSPI_WriteAndReadEx(int handle, int slaveSelect, int nBytes, unsigned char *data)
{
	if (bad_handle(handle))
		return ERR_INVALID_HANDLE;
	if (spi_frame < 0)
		return ERR_SPI_INIT_ERROR;
	if (slaveSelect < 0 || slaveSelect >= PINS || slaveSelect == 2 || slaveSelect == 4 || slaveSelect == 5 || nBytes < 0)
		return ERR_PARAM_OUT_OF_RANGE;
	int frame = spi_frame ? spi_frame : nBytes;
	for (int start = 0; start < nBytes; start += frame)
	{
		int reading = data[start] & 0x80;
		unsigned char *reg = spi_regs[slaveSelect][data[start] & 0x7F];
		data[start] = 0;
		for (int i = 1; i < frame && start + i < nBytes; i++)
		{
			unsigned char *d = &data[start + i];
			if (i > 48)
				*d = 0;
			else if (reading)
				*d = reg[i - 1];
			else
			{
				reg[i - 1] = *d;
				*d = 0;
			}
		}
	}
	return nBytes;
}

int u2aSPI_WriteAndRead(int handle, unsigned char nBytes, unsigned char *data)
{
	return u2aSPI_WriteAndReadEx(handle, 6, nBytes, data);   /* SPI_Default chip select: GPIO6 */
}

/* SMBus */

int u2aSMBUS_Control(int handle, int flags)
{
	if (bad_handle(handle))
		return ERR_INVALID_HANDLE;
	if (flags < 0 || flags > 2)
		return ERR_PARAM_OUT_OF_RANGE;
	return ERR_OK;
}

static int smbus_check(int handle, uint16_t address, int flags)
{
	if (bad_handle(handle))
		return ERR_INVALID_HANDLE;
	if (address > 0x77)
		return ERR_I2C_ADDR_NAK;
	if (flags < 0 || flags > 2)
		return ERR_PARAM_OUT_OF_RANGE;
	return ERR_OK;
}

int u2aSMBUS_WriteByte(int handle, uint16_t address, unsigned char command, unsigned char data, int flags)
{
	int res = smbus_check(handle, address, flags);
	if (res < 0)
		return res;
	smbus_regs[address][command & 0x7F] = data;
	return ERR_OK;
}

int u2aSMBUS_ReadByte(int handle, uint16_t address, unsigned char command, int flags)
{
	int res = smbus_check(handle, address, flags);
	if (res < 0)
		return res;
	return smbus_regs[address][command & 0x7F];
}

int u2aSMBUS_WriteBlock(int handle, uint16_t address, unsigned char command, unsigned char nBytes,
	const unsigned char *data, int flags)
{
	int res = smbus_check(handle, address, flags);
	if (res < 0)
		return res;
	for (int i = 0; i < nBytes; i++)
		smbus_regs[address][(command + i) & 0x7F] = data[i];
	return nBytes;
}

int u2aSMBUS_ReadBlock(int handle, uint16_t address, unsigned char command, unsigned char nBytes,
	unsigned char *data, int flags)
{
	int res = smbus_check(handle, address, flags);
	if (res < 0)
		return res;
	if (nBytes == 0)
		return 0;
	data[0] = (unsigned char)(nBytes - 1);   /* the byte count comes first */
	for (int i = 1; i < nBytes; i++)
		data[i] = smbus_regs[address][(command + i - 1) & 0x7F];
	return nBytes;
}
