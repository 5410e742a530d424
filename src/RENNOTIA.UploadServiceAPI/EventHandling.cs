/*
 * Wraps an unmanaged object pointer behind the managed IUploadComEvents interface. The constructor
 * reads three function pointers from the object's vtable and turns each one into a delegate. Each
 * On method then forwards its arguments, with the stored pointer prepended as the first argument.
 * SetEventsNull drops the delegates, so later events are ignored.
 */
using System;
using System.Runtime.InteropServices;

namespace RENNOTIA.UploadServiceAPI
{
    public class UploadComEvents : IUploadComEvents
    {
        /// <summary>
        /// The raw object pointer, passed back as the first argument of every forwarded call, as a
        /// StdCall method on that object expects.
        /// </summary>
        private IntPtr @this { get; set; }

        private OnProgressDelegate OnProgressImpl { get; set; }
        private OnFinishDelegate OnFinishImpl { get; set; }
        private OnErrorDelegate OnErrorImpl { get; set; }

        public UploadComEvents(IntPtr implementor)
        {
            this.@this = implementor;

            //vtable contains the implemented interface's functions: Error, Finished, Progress
            var vtable = Marshal.ReadIntPtr(implementor).ToInt64();
            // The vtable address is held as Int64, and slot n is read at vtable + IntPtr.Size * n;
            // for example, slot 2 is at vtable + 16 in a 64-bit process and vtable + 8 in a 32-bit
            // one.
            var index = 0;

            var originalError = Marshal.ReadIntPtr(new IntPtr(vtable + IntPtr.Size * index));
            this.OnErrorImpl = (OnErrorDelegate)Marshal.GetDelegateForFunctionPointer(originalError, typeof(OnErrorDelegate));

            var originalFinish = Marshal.ReadIntPtr(new IntPtr(vtable + IntPtr.Size * (index + 1)));
            this.OnFinishImpl = (OnFinishDelegate)Marshal.GetDelegateForFunctionPointer(originalFinish, typeof(OnFinishDelegate));

            var originalProgress = Marshal.ReadIntPtr(new IntPtr(vtable + IntPtr.Size * (index + 2)));
            this.OnProgressImpl = (OnProgressDelegate)Marshal.GetDelegateForFunctionPointer(originalProgress, typeof(OnProgressDelegate));
        }

        /// <summary>
        /// Afterwards OnError, OnFinished and OnProgress do nothing, because each checks its
        /// delegate for null before calling.
        /// </summary>
        public void SetEventsNull()
        {
            OnProgressImpl = null;
            OnErrorImpl = null;
            OnFinishImpl = null;
        }

        public void OnError(int id, string errorMessage)
        {
            if (this.OnErrorImpl != null)
                this.OnErrorImpl(this.@this, id, errorMessage);
        }

        public void OnFinished(int id, string catalogId)
        {
            if (this.OnFinishImpl != null)
                this.OnFinishImpl(this.@this, id, catalogId);
        }

        public void OnProgress(int id, double progress)
        {
            if (this.OnProgressImpl != null)
                this.OnProgressImpl(this.@this, id, progress);
        }

        /// <summary>
        /// Strings are marshalled as BSTRs; the three signatures must stay in the slot order the
        /// constructor reads, which is error, finish, progress.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        delegate void OnErrorDelegate(IntPtr @this, int id, [MarshalAs(UnmanagedType.BStr)]string error);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void OnFinishDelegate(IntPtr @this, int id, [MarshalAs(UnmanagedType.BStr)]string catalogId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void OnProgressDelegate(IntPtr @this, int id, double progress);
    }
}
