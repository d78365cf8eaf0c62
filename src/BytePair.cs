/// <summary>
/// Holds a pair of byte arrays.
/// </summary>
public class BytePair
{
    public byte[] FirstBytes;
    public byte[] SecondBytes;

    public BytePair(byte[] firstBytes, byte[] secondBytes)
    {
        // Both arrays are stored by reference, so later changes to either array show through here.
        this.FirstBytes = firstBytes;
        this.SecondBytes = secondBytes;
    }
}
