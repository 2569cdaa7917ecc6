/*
 * Declares opaque value types that only reserve the byte counts native imaging code expects, from
 * 8 to 72 bytes, so managed code can hold them, zero them with default, copy them and pass them by
 * value or by pointer while the contents stay unread here. Several types share a size but remain
 * separate types, so one cannot be passed where another is expected without a cast. NativeBlock24L
 * shows how they are used: SearchExtensionsInVolume fills its bytes through pointer casts before
 * handing it by value to search_extension.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Native types are opaque here. Each StructLayout Size sets the byte count used by native code,
/// and the lone field only anchors the type, so changing a Size changes the memory layout the
/// native side expects.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 35)]
[NativeCppClass]
[UnsafeValueType]
internal struct NativeBlock35
{
	/// <summary>
	/// The NativeBlock35 to NativeBlock45 group and Async_IO_Handle carry UnsafeValueType. It flags
	/// a type as holding a buffer that could overflow. The int-anchored 20- and 28-byte blocks
	/// below do not carry it.
	/// </summary>
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 37)]
[NativeCppClass]
[UnsafeValueType]
internal struct NativeBlock37
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 39)]
[NativeCppClass]
[UnsafeValueType]
internal struct NativeBlock39
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
[UnsafeValueType]
internal struct NativeBlock40
{
	/// <summary>
	/// At 40 bytes this block is exactly five longs. The odd sizes around it, such as 35 or 43,
	/// leave a tail shorter than a long, which only byte-level pointer access can reach.
	/// </summary>
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 42)]
[NativeCppClass]
[UnsafeValueType]
internal struct NativeBlock42
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 43)]
[NativeCppClass]
[UnsafeValueType]
internal struct NativeBlock43
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 44)]
[NativeCppClass]
[UnsafeValueType]
internal struct NativeBlock44
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 45)]
[NativeCppClass]
[UnsafeValueType]
internal struct NativeBlock45
{
	private long _data;
}

/// <summary>
/// Size, not the int field, sets the footprint of 20 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass]
internal struct NativeBlock20A
{
	/// <summary>
	/// The int anchor gives the 20- and 28-byte blocks 4-byte alignment. The long-anchored blocks
	/// get 8.
	/// </summary>
	private int _data;
}

[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
internal struct NativeBlock28A
{
	private int _data;
}

[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass]
internal struct NativeBlock20B
{
	private int _data;
}

[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
internal struct NativeBlock28B
{
	private int _data;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct NativeBlock8A
{
	/// <summary>
	/// Here Size equals the long's own width, so the anchor spans the whole block. The same holds
	/// for NativeBlock8B to 8F, Allocator_Mark and BG_Allocation_Header.
	/// </summary>
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct NativeBlock8B
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct NativeBlock8C
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct NativeBlock8D
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct NativeBlock8E
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct NativeBlock8F
{
	private long _data;
}

/// <summary>
/// Public because it appears in the public surface; it is opaque, 24 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public struct Advance_Local_Stream_Result
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct Allocator_Mark
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24A
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24B
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24C
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24D
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24E
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24F
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24G
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24H
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24I
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24J
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24K
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24L
{
	/// <summary>
	/// SearchExtensionsInVolume writes the address of its extension-name pointer array into the
	/// first 8 bytes and the name count into the next 8. For three extensions that gives the array
	/// address and 3. The last 8 bytes keep the zeros from default.
	/// </summary>
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24M
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24N
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24O
{
	private long _data;
}

/// <summary>
/// 72 bytes; managed code must not read into it past _data.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 72)]
[NativeCppClass]
[UnsafeValueType]
internal struct Async_IO_Handle
{
	/// <summary>
	/// Only the first 8 of the 72 bytes are named. The other 64 are zero after default
	/// initialisation until written through a pointer.
	/// </summary>
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct BG_Allocation_Header
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct BG_Arena_Mark
{
	/// <summary>
	/// A 16-byte mark is twice the anchor, so the second 8 bytes have no field and are reachable
	/// only through a pointer.
	/// </summary>
	private long _data;
}
