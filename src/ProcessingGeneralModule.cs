using System;
using System.Runtime.InteropServices;

/// <summary>
/// The native module: unmanaged memory, the 8x8 transform, the native context and the bilateral
/// filter.
/// </summary>
internal static class ProcessingGeneralModule
{
    // cosTable[x, u] = C(u) / 2 * cos((2x + 1) u pi / 16), with C(0) = 1 / sqrt(2) and C(u) = 1 otherwise.
    private static readonly double[,] cosTable = new double[8, 8];

    public static unsafe void* Allocate(uint size)
    {
        return Marshal.AllocHGlobal((int)size).ToPointer();
    }

    public static unsafe void Release(void* memory)
    {
        Marshal.FreeHGlobal((IntPtr)memory);
    }

    /// <summary>
    /// One-time set-up of the cosine table used by Transform.
    /// </summary>
    public static void Initialize()
    {
        for (int x = 0; x < 8; x++) {
            for (int u = 0; u < 8; u++) {
                double c = u == 0 ? 1d / Math.Sqrt(2d) : 1d;
                cosTable[x, u] = c / 2d * Math.Cos((2 * x + 1) * u * Math.PI / 16d);
            }
        }
    }

    /// <summary>
    /// Forward 8x8 DCT-II of the block at block (row pitch stride), level shifted by -128. The
    /// coefficient of horizontal frequency u and vertical frequency v goes to coefficients[u * 8 + v].
    /// </summary>
    public static unsafe void Transform(byte* block, int stride, short* coefficients)
    {
        for (int u = 0; u < 8; u++) {
            for (int v = 0; v < 8; v++) {
                double sum = 0d;
                for (int y = 0; y < 8; y++) {
                    for (int x = 0; x < 8; x++) {
                        sum += (block[y * stride + x] - 128) * cosTable[x, u] * cosTable[y, v];
                    }
                }
                coefficients[u * 8 + v] = (short)Math.Round(sum);
            }
        }
    }

    /// <summary>
    /// Builds the context in place: its own unmanaged copy of the bytes that buffer points at.
    /// </summary>
    public static unsafe NativeContext* ConstructContext(NativeContext* context, NativeBuffer* buffer)
    {
        context->Length = buffer->Length;
        context->Data = (byte*)Allocate((uint)buffer->Length);
        Buffer.MemoryCopy(buffer->Address, context->Data, buffer->Length, buffer->Length);
        return context;
    }

    /// <summary>
    /// Frees the context's copy of the bytes; the caller releases the context itself.
    /// </summary>
    public static unsafe void DestructContext(NativeContext* context)
    {
        Release(context->Data);
    }

    public static unsafe void BilateralFilter(float sigmaS, float sigmaR, int width, int height, float* data, int inWidth, byte* mask, int* adjLocs, int nAdjLocs, float* X, float* Y, float* Z)
    {
        BilateralFilter(1d, sigmaS, sigmaR, width, height, data, inWidth, mask, adjLocs, nAdjLocs, X, Y, Z);
    }

    /// <summary>
    /// Each non-zero sample becomes the weighted mean of itself and its non-zero neighbours
    /// (adjLocs holds nAdjLocs dx, dy pairs); X, Y, Z get its lattice coordinates and mask 1. Zero
    /// samples are holes: mask 0 and zero coordinates.
    /// </summary>
    public static unsafe void BilateralFilter(double downsampling, float sigmaS, float sigmaR, int width, int height, float* data, int inWidth, byte* mask, int* adjLocs, int nAdjLocs, float* X, float* Y, float* Z)
    {
        for (int y = 0; y < height; y++) {
            for (int x = 0; x < width; x++) {
                int i = y * width + x;
                float value = data[y * inWidth + x];
                if (value == 0f) {
                    mask[i] = 0;
                    X[i] = Y[i] = Z[i] = 0f;
                    continue;
                }
                double sum = value, weights = 1d;
                for (int n = 0; n < nAdjLocs; n++) {
                    int dx = adjLocs[2 * n], dy = adjLocs[2 * n + 1];
                    int qx = x + dx, qy = y + dy;
                    if (qx < 0 || qy < 0 || qx >= width || qy >= height)
                        continue;
                    float q = data[qy * inWidth + qx];
                    if (q == 0f)
                        continue;
                    double w = Math.Exp(-(dx * dx + dy * dy) / (2d * sigmaS * sigmaS) - (q - value) * (q - value) / (2d * sigmaR * sigmaR));
                    sum += w * q;
                    weights += w;
                }
                mask[i] = 1;
                X[i] = (float)(x / (sigmaS * downsampling));
                Y[i] = (float)(y / (sigmaS * downsampling));
                Z[i] = (float)(sum / weights / sigmaR);
            }
        }
    }
}

/// <summary>
/// The record PinnedBuffer fills: the address of the pinned array and its length.
/// </summary>
public unsafe struct NativeBuffer
{
    public byte* Address;
    public int Length;
}

/// <summary>
/// A 32-byte native context: its own unmanaged copy of the bytes and their length.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 32)]
public unsafe struct NativeContext
{
    public byte* Data;
    public int Length;
}
