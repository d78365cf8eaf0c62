/// <summary>
/// Holds a pair of jagged integer matrices.
/// </summary>
public class IntJaggedPair
{
    public int[][] FirstMatrix;
    public int[][] SecondMatrix;

    public IntJaggedPair(int[][] firstMatrix, int[][] secondMatrix)
    {
        // Both matrices are stored by reference, unchecked; rows may differ in length.
        this.FirstMatrix = firstMatrix;
        this.SecondMatrix = secondMatrix;
    }
}
