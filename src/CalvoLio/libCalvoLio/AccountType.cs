/*
 * Lists four account kinds: Anonymous, Standard, Power and Pro.
 */
namespace CalvoLio.libCalvoLio
{
    public enum AccountType
    {
        Anonymous,
        Standard,
        Power,
        Pro
    }
}
