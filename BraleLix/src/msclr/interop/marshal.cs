/*
 * Supplies disposable holders for native strings and buffers, plus a context that disposes what
 * its clean-up list holds. MarshaledUnicodeString copies a string to HGlobal memory, writes its
 * address into the caller's pointer and frees it on dispose. marshal_context disposes every
 * IDisposable entry in _clean_up_list and skips the others.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace msclr.interop
{
	internal class context_node_base
	{
		public static bool _Needs_Context = true;
	}

	internal unsafe class UnmanagedBufferHandle : context_node_base, IDisposable
	{
		private sbyte* _ptr;

		private void ReleaseBuffer()
		{
			Module1.agz(_ptr);
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				Module1.agz(_ptr);
			}
			else
			{
				ReleaseBuffer();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	internal unsafe class MarshaledUnicodeString : context_node_base, IDisposable
	{
		private IntPtr _ip;

		public MarshaledUnicodeString(char** target, string source)
		{
			// The caller's pointer is valid only until this object is disposed, after which it
			// points at freed memory.
			_ip = Marshal.StringToHGlobalUni(source);
			*target = (char*)_ip.ToPointer();
		}

		private void FreeString()
		{
			// Guards FreeHGlobal against a zero handle; _ip is cleared afterwards, so a second
			// Dispose frees nothing.
			if (_ip != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(_ip);
				_ip = IntPtr.Zero;
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(bool disposing)
		{
			FreeString();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	internal class marshal_context : IDisposable
	{
		internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

		private void CleanUp()
		{
			// Entries are disposed in list order and the list is not emptied, so a second Dispose
			// reaches them again; MarshaledUnicodeString tolerates that.
			foreach (object node in _clean_up_list)
			{
				IDisposable disposable = node as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				CleanUp();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
