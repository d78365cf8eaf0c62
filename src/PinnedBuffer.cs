/*
 * Pins a managed byte array, records its address and length in natively allocated memory, and
 * hands that record to ProcessingGeneralModule.ConstructContext inside separately allocated
 * context memory. The pin and the record last only for the constructor, and only the context
 * pointer is kept. Dispose destructs and releases that context, then clears the field so later
 * calls do nothing.
 */
using System;
using System.Runtime.InteropServices;

public class PinnedBuffer : IDisposable
{
    private unsafe NativeContext* nativeContext;

    public unsafe PinnedBuffer(byte[] b)
    {
        NativeBuffer* record;
        NativeContext* contextMemory;
        NativeBuffer* filledRecord;
        NativeContext* context;
        int length;
        IntPtr source;
        // Pinning first keeps the array's address fixed while the record and context are built
        // from it.
        GCHandle handle = GCHandle.Alloc(b, GCHandleType.Pinned);
        // A null result is not an error here: the branch below passes a null record on to context
        // construction.
        record = (NativeBuffer*)ProcessingGeneralModule.Allocate((uint)sizeof(NativeBuffer));
        bool success = false;
        try
        {
            if (record != null)
            {
                // The record holds the pinned address as a pointer-sized value and the array
                // length after it. For example, a 100-byte array stores 100 as its length.
                source = handle.AddrOfPinnedObject();
                length = b.Length;
                record->Address = (byte*)source.ToPointer();
                record->Length = length;
                filledRecord = record;
            }
            else
            {
                filledRecord = null;
            }
            success = true;
        }
        finally
        {
            // The record is released here only if filling it threw; otherwise it stays alive until
            // the end of the constructor.
            if (!success)
            {
                ProcessingGeneralModule.Release(record);
            }
        }
        // If this allocation returns null, ConstructContext is skipped and the stored context is
        // null.
        contextMemory = (NativeContext*)ProcessingGeneralModule.Allocate((uint)sizeof(NativeContext));
        bool success2 = false;
        try
        {
            if (contextMemory != null)
            {
                // filledRecord may be null here when the record allocation returned null.
                context = ProcessingGeneralModule.ConstructContext(contextMemory, filledRecord);
            }
            else
            {
                context = null;
            }
            success2 = true;
        }
        finally
        {
            if (!success2)
            {
                ProcessingGeneralModule.Release(contextMemory);
            }
        }
        // nativeContext is null when either allocation returned null, and after Dispose.
        // DestroyNative and Dispose(bool) both check for this.
        nativeContext = context;
        // The pin and the record are released only after ProcessingGeneralModule.ConstructContext(contextMemory, filledRecord) has returned.
        handle.Free();
        ProcessingGeneralModule.Release(filledRecord);
    }

    /// <summary>
    /// Same destruct-then-release order as Dispose(true), but nativeContext is left unchanged.
    /// </summary>
    private unsafe void DestroyNative()
    {
        NativeContext* context = nativeContext;
        if (context != null)
        {
            ProcessingGeneralModule.DestructContext(context);
            ProcessingGeneralModule.Release(context);
        }
    }

    protected unsafe virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool dispose)
    {
        // With false, nothing is released.
        if (dispose)
        {
            NativeContext* context = nativeContext;
            if (context != null)
            {
                ProcessingGeneralModule.DestructContext(context);
                ProcessingGeneralModule.Release(context);
                // Clearing the pointer makes a repeated Dispose skip the native calls.
                nativeContext = null;
            }
        }
    }

    public void Dispose()
    {
        Dispose(dispose: true);
        GC.SuppressFinalize(this);
    }
}
