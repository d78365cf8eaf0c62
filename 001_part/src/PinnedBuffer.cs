using System;
using System.Runtime.InteropServices;

public class PinnedBuffer : IDisposable
{
    private unsafe NativeContext* dn;

    public unsafe PinnedBuffer(byte[] b)
    {
        NativeBuffer* ptr;
        NativeContext* ptr2;
        NativeBuffer* ptr3;
        NativeContext* ptr4;
        int length;
        IntPtr source;
        // The array stays pinned until the native context has been built, so the address stored in
        // the record stays valid during that call.
        GCHandle handle = GCHandle.Alloc(b, GCHandleType.Pinned);
        ptr = (NativeBuffer*)ProcessingGeneralModule.Allocate((uint)sizeof(NativeBuffer));
        bool success = false;
        try
        {
            if (ptr != null)
            {
                // The record holds the pinned address as a pointer-sized value and the array
                // length after it. For example, a 100-byte array stores 100 as its length.
                source = handle.AddrOfPinnedObject();
                length = b.Length;
                ptr->Address = (byte*)source.ToPointer();
                ptr->Length = length;
                ptr3 = ptr;
            }
            else
            {
                ptr3 = null;
            }
            success = true;
        }
        finally
        {
            // This runs only when the try block threw before success was set.
            if (!success)
            {
                ProcessingGeneralModule.Release(ptr);
            }
        }
        ptr2 = (NativeContext*)ProcessingGeneralModule.Allocate((uint)sizeof(NativeContext));
        bool success2 = false;
        try
        {
            if (ptr2 != null)
            {
                ptr4 = ProcessingGeneralModule.ConstructContext(ptr2, ptr3);
            }
            else
            {
                ptr4 = null;
            }
            success2 = true;
        }
        finally
        {
            if (!success2)
            {
                ProcessingGeneralModule.Release(ptr2);
            }
        }
        // dn is null when either allocation returned null, and after Dispose. DestroyNative and
        // Dispose2 both check for this.
        dn = ptr4;
        // The pin and the record are released only after ProcessingGeneralModule.ConstructContext(ptr2, ptr3) has returned.
        handle.Free();
        ProcessingGeneralModule.Release(ptr3);
    }

    private unsafe void DestroyNative()
    {
        NativeContext* ptr = dn;
        if (ptr != null)
        {
            ProcessingGeneralModule.DestructContext(ptr);
            ProcessingGeneralModule.Release(ptr);
        }
    }

    protected unsafe virtual void Dispose2([MarshalAs(UnmanagedType.U1)] bool dispose)
    {
        if (dispose)
        {
            NativeContext* ptr = dn;
            if (ptr != null)
            {
                ProcessingGeneralModule.DestructContext(ptr);
                ProcessingGeneralModule.Release(ptr);
                dn = null;
            }
        }
    }

    public void Dispose()
    {
        Dispose2(dispose: true);
        GC.SuppressFinalize(this);
    }
}
