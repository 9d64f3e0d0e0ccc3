/*
 * Internal enumerations of USB2ANY adapter codes: error results and settings for I2C, GPIO, LEDs,
 * power rails, SMBus and SPI. Every member carries an explicit value, and several names share a
 * value. Because of this, the numbers rather than the member order define each setting, and
 * converting a number back to a name can meet aliases. The IDE1006 naming-style warning is
 * switched off for the file so the underscore names can stay.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using USBIO;

#pragma warning disable IDE1006 // Naming Styles

namespace USB2ANY
{
    /// <summary>
    /// Zero means success and every error is negative. Errors fall in ranges: -1 to -12 for
    /// communication and device lookup, -20 to -32 for general packet and parameter errors, -40 to
    /// -54 for I2C, and -60 to -61 for SPI. A caller can therefore test for failure with a value
    /// below zero.
    /// </summary>
    enum ErrorCode
    {
        ERR_OK = 0,                       // No Error
        ERR_COM_RX_OVERFLOW = -1,		// Data Received Exceeded Buffer Size  
        ERR_COM_RX_BUF_EMPTY = -2,
        ERR_COM_TX_BUF_FULL = -3,
        ERR_COM_TX_STALLED = -4,
        ERR_COM_TX_FAILED = -5, 
        ERR_COM_OPEN_FAILED = -6,
        ERR_COM_PORT_NOT_OPEN = -7,
        ERR_COM_PORT_IS_OPEN = -8,
        ERR_COM_READ_TIMEOUT = -9,
        ERR_COM_READ_ERROR = -10,
        ERR_COM_WRITE_ERROR = -11,

        ERR_DEVICE_NOT_FOUND = -12,
        
        ERR_INVALID_PORT = -20,							// Invalid Port Number
        ERR_ADDRESS_OUT_OF_RANGE = -21,			// Address Beyond Range of Data Array
        ERR_INVALID_FUNCTION_CODE = -22,		// Not Valid for I2CLib
        ERR_BAD_PACKET_SIZE = -23,					// Packet Size < ID + fn + data[0]
        ERR_INVALID_HANDLE = -24,						// Device Not Connection
        ERR_OPERATION_FAILED = -25,				  // Failure Indication from Return Packet
        ERR_PARAM_OUT_OF_RANGE = -26,
        ERR_PACKET_OUT_OF_SEQUENCE = -27,
        ERR_INVALID_PACKET_HEADER = -28,
        ERR_UNIMPLEMENTED_FUNCTION = -29,
        ERR_TOO_MUCH_DATA = -30,
        ERR_INVALID_DEVICE = -31,
        ERR_UNSUPPORTED_FIRMWARE = -32,


        ERR_I2C_INIT_ERROR = -40,
        ERR_I2C_READ_ERROR = -41,
        ERR_I2C_WRITE_ERROR = -42,
        ERR_I2C_BUSY = -43,
        ERR_I2C_ADDR_NAK = -44,
        ERR_I2C_DATA_NAK = -45,
        ERR_I2C_READ_TIMEOUT = -46,
        ERR_I2C_READ_DATA_TIMEOUT = -47,
        ERR_I2C_READ_COMP_TIMEOUT = -48,
        ERR_I2C_WRITE_TIMEOUT = -49,
        ERR_I2C_WRITE_DATA_TIMEOUT = -50,
        ERR_I2C_WRITE_COMP_TIMEOUT = -51,
        ERR_I2C_NOT_MASTER = -52,
        ERR_I2C_ARBITRATION_LOST = -53,
        ERR_I2C_NO_PULLUP_POWER = -54,

        ERR_SPI_INIT_ERROR = -60,
        ERR_SPI_WRITE_READ_ERROR = -61,
    };

    enum I2C_AddressLength
    {
        I2C_7Bits = 0,
        I2C_10Bits = 1
    };

    enum I2C_MultiByteMode
    {
        Disabled = 0,
        /// <summary>
        /// Alias of Disabled, so both names have the value 0.
        /// </summary>
        I2C_MultiByte_Off = Disabled,
        Ascending = 1,
        Descending = 2
    };

    enum I2C_PullUps
    {
        I2C_PullUps_OFF = 0,
        I2C_PullUps_ON = 1,
    };

    /// <summary>
    /// Value order is not speed order: 10kHz is 2, after 400kHz at 1, so comparing these values
    /// does not compare speeds.
    /// </summary>
    enum I2C_Speed
    {
        I2C_100kHz = 0,
        I2C_400kHz = 1,
        I2C_10kHz = 2
    };


    enum GPIO_PinFunction
    {
        /// <summary>
        /// 0 leaves the pin as it is, like GPIOMode.NoChange.
        /// </summary>
        GPIO_No_Change = 0,
        GPIO_Output = 1,
        GPIO_Input_No_Resistor = 2,
        GPIO_Input_Pull_Up = 3,
        GPIO_Input_Pull_Down = 4
    };

    enum GPIO_OutPinState
    {
        GPIO_Out_No_Change = 0,
        GPIO_Out_Low = 1,
        GPIO_Out_High = 2,
    };

    enum LED
    {
        LED_OFF = 0,
        LED_ON = 1,
        LED_TOGGLE = 2
    };

    enum BlinkCode
    {
        LEDS_NON_BLINK = 0,
        LEDS_BLINK_1 = 1,
        LEDS_BLINK_2 = 2,
        LEDS_BLINK_3 = 3,
        LEDS_BLINK_4 = 4,
        LEDS_BLINK_FAST = 5,
        LEDS_BLINK_ALT = 6
    };

    /// <summary>
    /// Values 1, 2 and 4 are distinct bits, unlike the sequential values of LED and BlinkCode.
    /// </summary>
    enum LEDState
    {
        LEDS_OFF = 0,
        LEDS_RED_ON = 1,
        LEDS_GREEN_ON = 2,
        LEDS_TOGGLE = 4
    };

    /// <summary>
    /// Each power-rail enum uses 0 for off, 1 for on and 2 for its ignore option.
    /// </summary>
    enum Power_3V3
    {
        Power_3V3_OFF = 0,
        Power_3V3_ON = 1,
        Power_5V0_Ignore = 2
    };

    enum Power_5V0
    {
        Power_5V0_OFF = 0,
        Power_5V0_ON = 1,
        Power_5V0_Ignore = 2
    };

    enum Power_ADJ
    {
        Power_ADJ_OFF = 0,
        Power_ADJ_ON = 1,
        Power_ADJ_Ignore = 2
    };

    enum SMBus_Flags
    {
        SMBus_PEC_Default = 0,
        SMBus_PEC_OFF = 1,
        SMBus_PEC_CRC8 = 2
    };

    enum SPI_BitDirection
    {
        SPI_LSB_First = 0,
        SPI_MSB_First = 1
    };

    enum SPI_CSPolarity
    {
        SPI_Active_High = 0,
        SPI_Active_Low = 1
    };

    /// <summary>
    /// Values are not in listing order: SPI_Every_Four is 5 and SPI_Every_Three is 6.
    /// SPI_Pulse_After_Packet uses 255, the largest byte value.
    /// </summary>
    enum SPI_CSType
    {
        SPI_With_Every_Byte = 0,
        SPI_With_Every_Packet = 1,
        SPI_With_Every_Word = 2,
        SPI_No_CS = 3,
        SPI_Every_Three = 6,
        SPI_Every_Four = 5,
        SPI_Pulse_After_Packet = 255
    };

    /// <summary>
    /// 8-bit is 0, so a default SPI_CharacterLength means 8-bit characters.
    /// </summary>
    enum SPI_CharacterLength
    {
        SPI_8_Bit = 0,
        SPI_7_Bit = 1
    };

    enum SPI_ClockPhase
    {
        SPI_Capture_On_Trailing_Edge = 0,
        SPI_Capture_On_Leading_Edge = 1
    };

    enum SPI_ClockPolarity
    {
        SPI_Inactive_State_Low = 0,
        SPI_Inactive_State_High = 1
    };

    /// <summary>
    /// Members exist for GPIO numbers 0, 1, 3 and 6 to 12; there are none for 2, 4 and 5.
    /// </summary>
    enum SPI_SlaveSelect
    {
        SPI_GPIO0 = 0,
        SPI_GPIO1 = 1,
        SPI_GPIO3 = 3,
        SPI_GPIO6 = 6,
        SPI_GPIO7 = 7,
        SPI_GPIO8 = 8,
        SPI_GPIO9 = 9,
        SPI_GPIO10 = 10,
        SPI_GPIO11 = 11,
        SPI_GPIO12 = 12,
        /// <summary>
        /// Shares the value 6 with SPI_GPIO6, so choosing the default selects GPIO6.
        /// </summary>
        SPI_Default = 6
    };

}



#pragma warning restore IDE1006 // Naming Styles
