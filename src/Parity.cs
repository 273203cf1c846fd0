/*
 * Bit codes for parity in configuration byte 16, under mask 0x30.
 */
namespace West.IO.Devices.XPort
{
    public enum Parity
    {
        None = 0x0,
        Odd = 0x10,
        Even = 0x30 
    }
}
