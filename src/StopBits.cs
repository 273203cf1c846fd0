/*
 * Bit codes for stop bits in configuration byte 16, under mask 0xC0.
 */
namespace West.IO.Devices.XPort
{
    public enum StopBits
    {
        One = 0x40,
        Two = 0xC0
    }
}
