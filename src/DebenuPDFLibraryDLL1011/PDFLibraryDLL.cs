/*
 * Exposes native PDF library functions as instance methods. Each one forwards its arguments,
 * together with this object's instanceID, to the matching function on dll. Every method first
 * checks dll and returns 0 without a native call when it is null, so callers get the same 0
 * whether the library is absent or the native function returned 0. Most wrappers pass values
 * straight through; only StoreCustomDataFromString copies managed data into a native buffer first.
 */
using System;
using System.Runtime.InteropServices;

namespace DebenuPDFLibraryDLL1011
{
    public partial class PDFLibrary
    {
        public Int32 StartPath(Double StartX, Double StartY)
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibraryStartPath(instanceID, StartX, StartY);
        }

        public Int32 StoreCustomDataFromFile(String Key, String FileName, Int32 Location, Int32 Options)
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibraryStoreCustomDataFromFile(instanceID, Key, FileName, Location, Options);
        }

        public Int32 StoreCustomDataFromString(String Key, Byte[] NewValue, Int32 Location, Int32 Options)
        {
            if (dll == null) return 0;

            // The array is pinned so its address stays fixed while the native side copies from it.
            // The handle is freed only after the buffer has been consumed and released.
            GCHandle ptrHandle = GCHandle.Alloc(NewValue, GCHandleType.Pinned);

            // The bytes reach the native store call through a temporary native buffer: it is
            // created with the array's length, filled from the pinned address, passed by its ID,
            // and released once the call has returned.
            IntPtr BufferID = dll.DebenuPDFLibraryCreateBuffer(instanceID, NewValue.Length);
            dll.DebenuPDFLibraryAddToBuffer(instanceID, BufferID, ptrHandle.AddrOfPinnedObject(), NewValue.Length);
            // The result is kept so it can be returned after cleanup.
            Int32 ReturnValue = dll.DebenuPDFLibraryStoreCustomDataFromString(instanceID, Key, BufferID, Location, Options);
            dll.DebenuPDFLibraryReleaseBuffer(instanceID, BufferID);

            ptrHandle.Free();

            return ReturnValue;
        }

        public Int32 StringResultLength()
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibraryStringResultLength(instanceID);
        }

        public Int32 TestTempPath()
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibraryTestTempPath(instanceID);
        }

        public Int32 TransformFile(String InputFileName, String Password, String OutputFileName, Int32 TransformType, Int32 Options)
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibraryTransformFile(instanceID, InputFileName, Password, OutputFileName, TransformType, Options);
        }

        public Int32 UnlockKey(String LicenseKey)
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibraryUnlockKey(instanceID, LicenseKey);
        }

        public Int32 Unlocked()
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibraryUnlocked(instanceID);
        }

        public Int32 UpdateAndFlattenFormField(Int32 Index)
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibraryUpdateAndFlattenFormField(instanceID, Index);
        }

        public Int32 UpdateAppearanceStream(Int32 Index)
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibraryUpdateAppearanceStream(instanceID, Index);
        }

        public Int32 UseKerning(Int32 Kern)
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibraryUseKerning(instanceID, Kern);
        }

        public Int32 UseUnsafeContentStreams(Int32 SafetyLevel)
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibraryUseUnsafeContentStreams(instanceID, SafetyLevel);
        }
    }
}
