/*
 * Maps each serial speed to the code that XPortDevice stores in configuration byte 17; the codes
 * do not rise with speed.
 */
namespace West.IO.Devices.XPort
{
    public enum BaudRate
    {
        BR_300      = 0x7,
        BR_600      = 0x6,
        BR_1200     = 0x5,
        BR_2400     = 0x4,
        BR_4800     = 0x3,
        BR_9600     = 0x2,
        BR_19200    = 0x1,
        BR_38400    = 0x0,
        BR_57600    = 0x9,
        BR_115200   = 0x8,
        BR_230400   = 0xA,
        BR_460800   = 0xB,
        BR_921600   = 0xC
    }
}
