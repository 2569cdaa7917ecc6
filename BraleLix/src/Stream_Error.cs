/// <summary>
/// Integer error codes for stream operations, where zero means no error.
/// </summary>
public enum Stream_Error : int
{
    Stream_Error_None = 0,
    Stream_Error_EndOfStream = 1,
    Stream_Error_IO = 2,
    Stream_Error_Compression = 3,
    Stream_Error_InvalidIteration = 4,
    Stream_Error_Memory = 5,
    Stream_Error_Count = 6,
    Stream_Error_Internal = 7,
}
