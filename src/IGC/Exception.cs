/*
 * Wraps a native exception object from the IGC library behind a handle, so native errors can be
 * thrown as managed exceptions. The ownership flag decides whether the finalizer destroys the
 * native object, and Description reads or writes the native text.
 */
using System;
using System.Runtime.InteropServices;

namespace talmeTor.IGC
{
   public class Exception : System.ApplicationException
      {
      [DllImport("IGC", CharSet = CharSet.Ansi)]
      private static extern Int32 IGCexceptionCreate(Int32 StubHandle, out IntPtr Handle);

      [DllImport("IGC", CharSet = CharSet.Ansi)]
      private static extern Int32 IGCexceptionDestroy(Int32 Handle);

      [DllImport("IGC", CharSet = CharSet.Ansi)]
      private static extern Int32 IGCexceptionSetDescription(Int32 Handle, [MarshalAs(UnmanagedType.LPStr),In]String Description);

      [DllImport("IGC", CharSet = CharSet.Ansi)]
      private static extern unsafe Int32 IGCexceptionGetDescription(Int32 Handle, sbyte** Description);

      private Int32 Handle;
      private Boolean IsOwner;

      public Exception()
         {
         IsOwner = true;
         IntPtr Temp;
         IGCexceptionCreate(0, out Temp);
         Handle = (Int32)Temp;
         }

      /// <summary>
      /// Adopts an existing native handle; with iIsOwner false the finalizer leaves the native
      /// object alive.
      /// </summary>
      public Exception(Int32 InternalHandle, Boolean iIsOwner)
         {
         IsOwner = iIsOwner;
         Handle = InternalHandle;
         }

      ~Exception()
         {
         if (IsOwner)
            IGCexceptionDestroy(Handle);
         }

      public unsafe String Description
         {
         get
            {
            sbyte* Temp;
            IGCexceptionGetDescription(Handle, &Temp);
            String temp = new String(Temp);
            // Keeps this wrapper reachable until the native read has returned and the text is
            // copied, so the finalizer cannot destroy the handle first.
            GC.KeepAlive(this);
            return temp;
            }

         set
            {
            IGCexceptionSetDescription(Handle, value);
            GC.KeepAlive(this);
            }
         }
      }
   }
