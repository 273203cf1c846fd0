/*
 * Bit codes for data length in configuration byte 16, under mask 0x0C.
 */
namespace West.IO.Devices.XPort
{
    public enum DataBits
    {
        Seven   = 0x8,
        Eight   = 0xC
    }
}
