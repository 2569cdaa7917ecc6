using System;
using System.Runtime.InteropServices;

namespace USNBackup
{
	public struct EntropyStats
	{
		public float Entropy;
		public float Uniformity;
		public float ZeroFraction;
		public bool WouldFlagEncrypted;
	}

	internal class Internal_Functions {

		const string dll_name = @"USN-Win32.dll";

		/// <summary>
		/// The engine invokes this callback with the cdecl convention, so the signature must match.
		/// Keep the delegate instance referenced for as long as the engine may log, or the garbage
		/// collector can free it while native code still calls it.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void NativeLogCallback(BG_Log_Level level, IntPtr message);

		/// <summary>
		/// Library initialization.
		/// </summary>
		/// <param name="log_path">Target path for library logging.</param>
		/// <param name="log_callback">Function callback for intercepting log messages.</param>
		[DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void init_nar_usn_library([MarshalAs(UnmanagedType.LPUTF8Str)] string log_path, ref NativeLogCallback log_callback);

		/// <summary>
		/// Diagnostic probe: compute entropy / uniformity / zero-fraction on a
		/// byte buffer.
		/// </summary>
		[DllImport(dll_name, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void nar_diag_entropy_stats(
			byte[] data,
			ulong len,
			out float out_entropy,
			out float out_uniformity,
			out float out_zero_fraction,
			out int out_would_flag
		);
	}
}
