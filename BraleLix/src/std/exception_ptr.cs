/*
 * Mirrors a 16-byte native exception_ptr layout; DestroyPointer forwards a pointer to the native
 * destroy routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	[NativeCppClass]
	internal struct exception_ptr
	{
		private long _data;

		[SpecialName]
		public static unsafe void DestroyPointer(exception_ptr* pointer)
		{
			Module1.__ExceptionPtrDestroy(pointer);
		}
	}
}
