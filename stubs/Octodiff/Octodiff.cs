// Stand-in for the Octodiff package (not served here), with only the members that the version
// manager's OctoDiffWrapper and LogProgressReporter use: a signature of the basis file in fixed
// blocks (a rolling checksum and a SHA-1 per block, with the SHA-256 of the whole basis), a delta of
// a new file against that signature (copies of basis blocks and literal data), and applying the
// delta to the basis. Its file formats are its own.
using System.Security.Cryptography;
using Octodiff.Diagnostics;

namespace Octodiff.Diagnostics
{
    public interface IProgressReporter
    {
        void ReportProgress(string operation, long currentPosition, long total);
    }

    public class NullProgressReporter : IProgressReporter
    {
        public static readonly NullProgressReporter Instance = new NullProgressReporter();

        public void ReportProgress(string operation, long currentPosition, long total)
        {
        }
    }
}

namespace Octodiff.Core
{
    /// <summary>
    /// Thrown when a signature or delta is not one this library wrote, or ends early.
    /// </summary>
    public class CorruptFileFormatException : Exception
    {
        public CorruptFileFormatException(string message) : base(message)
        {
        }
    }

    internal static class Format
    {
        public const string SignatureMagic = "OCTOSIG1";
        public const string DeltaMagic = "OCTODLT1";
        public const byte CopyCommand = 1;
        public const byte DataCommand = 2;
        public const byte EndCommand = 0xFF;
        /// <summary>
        /// The block size is fixed in this stub. Octodiff's SignatureBuilder instead takes it from
        /// its settable ChunkSize property, which defaults to 2048.
        /// </summary>
        public const int BlockSize = 2048;

        /// <summary>
        /// Weak checksum of a block: a is the byte sum, b the sum of the running a values, both
        /// modulo 65536, so the window can be moved by one byte without reading it again.
        /// </summary>
        public static uint Checksum(ReadOnlySpan<byte> block, out uint a, out uint b)
        {
            a = 0;
            b = 0;
            for (int i = 0; i < block.Length; i++)
            {
                a += block[i];
                b += (uint)(block.Length - i) * block[i];
            }
            a &= 0xFFFF;
            b &= 0xFFFF;
            return (b << 16) | a;
        }

        public static void ReadMagic(BinaryReader reader, string magic, string what)
        {
            byte[] bytes = reader.ReadBytes(magic.Length);
            if (bytes.Length != magic.Length || System.Text.Encoding.ASCII.GetString(bytes) != magic)
            {
                throw new CorruptFileFormatException($"The {what} is not in a format this library reads.");
            }
        }
    }

    public class SignatureWriter
    {
        internal BinaryWriter Writer { get; }

        public SignatureWriter(Stream signatureStream)
        {
            Writer = new BinaryWriter(signatureStream, System.Text.Encoding.ASCII, leaveOpen: true);
        }
    }

    public class SignatureBuilder
    {
        /// <summary>
        /// Writes the signature of the whole basis stream: header, basis hash, then one checksum and
        /// SHA-1 per block.
        /// </summary>
        public void Build(Stream stream, SignatureWriter signatureWriter)
        {
            BinaryWriter writer = signatureWriter.Writer;
            var blocks = new List<(uint Checksum, byte[] Hash)>();
            using var basisHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] block = new byte[Format.BlockSize];
            long length = 0;
            int read;
            while ((read = stream.ReadAtLeast(block, block.Length, throwOnEndOfStream: false)) > 0)
            {
                basisHash.AppendData(block, 0, read);
                blocks.Add((Format.Checksum(block.AsSpan(0, read), out _, out _), SHA1.HashData(block.AsSpan(0, read))));
                length += read;
            }

            writer.Write(System.Text.Encoding.ASCII.GetBytes(Format.SignatureMagic));
            writer.Write(Format.BlockSize);
            writer.Write(length);
            writer.Write(basisHash.GetHashAndReset());
            foreach (var (checksum, hash) in blocks)
            {
                writer.Write(checksum);
                writer.Write(hash);
            }
            writer.Flush();
        }
    }

    internal class Signature
    {
        public int BlockSize;
        public long BasisLength;
        public byte[] BasisHash;
        public Dictionary<uint, List<(long Offset, byte[] Hash)>> Blocks = new();
    }

    public class SignatureReader
    {
        private readonly Stream _stream;
        private readonly IProgressReporter _reporter;

        public SignatureReader(Stream signatureStream, IProgressReporter progressReporter)
        {
            _stream = signatureStream;
            _reporter = progressReporter;
        }

        internal Signature ReadSignature()
        {
            var reader = new BinaryReader(_stream, System.Text.Encoding.ASCII, leaveOpen: true);
            try
            {
                Format.ReadMagic(reader, Format.SignatureMagic, "signature");
                var signature = new Signature { BlockSize = reader.ReadInt32(), BasisLength = reader.ReadInt64(), BasisHash = reader.ReadBytes(32) };
                if (signature.BlockSize <= 0 || signature.BasisLength < 0 || signature.BasisHash.Length != 32)
                {
                    throw new CorruptFileFormatException("The signature header is invalid.");
                }
                long blockCount = (signature.BasisLength + signature.BlockSize - 1) / signature.BlockSize;
                for (long i = 0; i < blockCount; i++)
                {
                    uint checksum = reader.ReadUInt32();
                    byte[] hash = reader.ReadBytes(20);
                    if (hash.Length != 20)
                    {
                        throw new EndOfStreamException();
                    }
                    if (!signature.Blocks.TryGetValue(checksum, out var list))
                    {
                        signature.Blocks[checksum] = list = new List<(long, byte[])>();
                    }
                    list.Add((i * signature.BlockSize, hash));
                    if (_stream.CanSeek && i % 4096 == 0)
                    {
                        _reporter.ReportProgress("Reading signature", _stream.Position, _stream.Length);
                    }
                }
                return signature;
            }
            catch (EndOfStreamException)
            {
                throw new CorruptFileFormatException("The signature ends before all of its blocks.");
            }
        }
    }

    public class BinaryDeltaWriter
    {
        private readonly BinaryWriter _writer;
        private long _copyOffset = -1;
        private long _copyLength;

        public BinaryDeltaWriter(Stream deltaStream)
        {
            _writer = new BinaryWriter(deltaStream, System.Text.Encoding.ASCII, leaveOpen: true);
        }

        internal void WriteMetadata(byte[] basisHash)
        {
            _writer.Write(System.Text.Encoding.ASCII.GetBytes(Format.DeltaMagic));
            _writer.Write(basisHash);
        }

        /// <summary>
        /// Copies of adjacent basis blocks are joined into one command.
        /// </summary>
        internal void WriteCopy(long offset, long length)
        {
            if (_copyOffset >= 0 && _copyOffset + _copyLength == offset)
            {
                _copyLength += length;
                return;
            }
            FlushCopy();
            _copyOffset = offset;
            _copyLength = length;
        }

        internal void WriteData(byte[] data, int offset, int length)
        {
            if (length == 0)
            {
                return;
            }
            FlushCopy();
            _writer.Write(Format.DataCommand);
            _writer.Write(length);
            _writer.Write(data, offset, length);
        }

        internal void Finish()
        {
            FlushCopy();
            _writer.Write(Format.EndCommand);
            _writer.Flush();
        }

        private void FlushCopy()
        {
            if (_copyOffset < 0)
            {
                return;
            }
            _writer.Write(Format.CopyCommand);
            _writer.Write(_copyOffset);
            _writer.Write(_copyLength);
            _copyOffset = -1;
        }
    }

    public class DeltaBuilder
    {
        private const int LiteralFlushSize = 1 << 20;

        /// <summary>
        /// Moves a block-sized window over the new file one byte at a time; where its checksum and
        /// SHA-1 match a basis block the block is copied, other bytes go in as literal data.
        /// </summary>
        public void BuildDelta(Stream newFileStream, SignatureReader signatureReader, BinaryDeltaWriter deltaWriter)
        {
            Signature signature = signatureReader.ReadSignature();
            int blockSize = signature.BlockSize;
            // The delta header here holds the basis hash read from the signature. Octodiff's
            // DeltaBuilder instead records a hash of the new file in that place.
            deltaWriter.WriteMetadata(signature.BasisHash);

            byte[] buffer = new byte[Math.Max(4 << 20, 4 * blockSize)];
            var literal = new MemoryStream();
            int pos = 0, end = 0;
            bool eof = false, fresh = true;
            uint a = 0, b = 0;

            void Fill()
            {
                Buffer.BlockCopy(buffer, pos, buffer, 0, end - pos);
                end -= pos;
                pos = 0;
                while (!eof && end < buffer.Length)
                {
                    int n = newFileStream.Read(buffer, end, buffer.Length - end);
                    if (n == 0) eof = true;
                    end += n;
                }
            }

            void FlushLiteral()
            {
                deltaWriter.WriteData(literal.GetBuffer(), 0, (int)literal.Length);
                literal.SetLength(0);
            }

            while (true)
            {
                if (end - pos <= blockSize && !eof)
                {
                    Fill();
                }
                if (end - pos < blockSize)
                {
                    break;
                }
                if (fresh)
                {
                    Format.Checksum(buffer.AsSpan(pos, blockSize), out a, out b);
                    fresh = false;
                }
                if (signature.Blocks.TryGetValue((b << 16) | a, out var candidates))
                {
                    byte[] hash = SHA1.HashData(buffer.AsSpan(pos, blockSize));
                    foreach (var candidate in candidates)
                    {
                        if (candidate.Hash.AsSpan().SequenceEqual(hash))
                        {
                            FlushLiteral();
                            deltaWriter.WriteCopy(candidate.Offset, blockSize);
                            pos += blockSize;
                            fresh = true;
                            break;
                        }
                    }
                    if (fresh)
                    {
                        continue;
                    }
                }

                literal.WriteByte(buffer[pos]);
                if (literal.Length >= LiteralFlushSize)
                {
                    FlushLiteral();
                }
                if (end - pos > blockSize)
                {
                    uint outByte = buffer[pos], inByte = buffer[pos + blockSize];
                    a = (a - outByte + inByte) & 0xFFFF;
                    b = (b - (uint)blockSize * outByte + a) & 0xFFFF;
                }
                else
                {
                    fresh = true;
                }
                pos++;
            }

            literal.Write(buffer, pos, end - pos);
            FlushLiteral();
            deltaWriter.Finish();
        }
    }

    public class BinaryDeltaReader
    {
        private readonly Stream _stream;
        private readonly IProgressReporter _reporter;
        private readonly BinaryReader _reader;

        public BinaryDeltaReader(Stream deltaStream, IProgressReporter progressReporter)
        {
            _stream = deltaStream;
            _reporter = progressReporter;
            _reader = new BinaryReader(deltaStream, System.Text.Encoding.ASCII, leaveOpen: true);
        }

        internal byte[] ReadBasisHash()
        {
            try
            {
                Format.ReadMagic(_reader, Format.DeltaMagic, "delta");
                byte[] hash = _reader.ReadBytes(32);
                if (hash.Length != 32)
                {
                    throw new EndOfStreamException();
                }
                return hash;
            }
            catch (EndOfStreamException)
            {
                throw new CorruptFileFormatException("The delta ends inside its header.");
            }
        }

        /// <summary>
        /// Runs each command in order until the end command; a delta that ends before it, or holds
        /// an unknown command, is corrupt.
        /// </summary>
        internal void Apply(Action<byte[], int> writeData, Action<long, long> copy)
        {
            try
            {
                while (true)
                {
                    byte command = _reader.ReadByte();
                    if (command == Format.EndCommand)
                    {
                        return;
                    }
                    if (command == Format.CopyCommand)
                    {
                        copy(_reader.ReadInt64(), _reader.ReadInt64());
                    }
                    else if (command == Format.DataCommand)
                    {
                        int length = _reader.ReadInt32();
                        byte[] data = _reader.ReadBytes(length);
                        if (length < 0 || data.Length != length)
                        {
                            throw new EndOfStreamException();
                        }
                        writeData(data, length);
                    }
                    else
                    {
                        throw new CorruptFileFormatException($"Unknown delta command {command}.");
                    }
                    if (_stream.CanSeek)
                    {
                        _reporter.ReportProgress("Applying delta", _stream.Position, _stream.Length);
                    }
                }
            }
            catch (EndOfStreamException)
            {
                throw new CorruptFileFormatException("The delta ends before its end command.");
            }
        }
    }

    public class DeltaApplier
    {
        /// <summary>
        /// When false, the basis must be the file the delta's signature was made from.
        /// </summary>
        public bool SkipHashCheck { get; set; }

        public void Apply(Stream basisFileStream, BinaryDeltaReader deltaReader, Stream outputStream)
        {
            byte[] expectedBasisHash = deltaReader.ReadBasisHash();
            // This stub hashes the basis before any command runs. Octodiff's DeltaApplier instead
            // hashes the finished output after applying and compares it with the hash recorded in
            // the delta.
            if (!SkipHashCheck)
            {
                basisFileStream.Seek(0, SeekOrigin.Begin);
                if (!SHA256.HashData(basisFileStream).AsSpan().SequenceEqual(expectedBasisHash))
                {
                    throw new InvalidOperationException("The basis file is not the one the delta was made against.");
                }
            }

            byte[] copyBuffer = new byte[1 << 20];
            deltaReader.Apply(
                (data, length) => outputStream.Write(data, 0, length),
                (offset, length) =>
                {
                    basisFileStream.Seek(offset, SeekOrigin.Begin);
                    while (length > 0)
                    {
                        int read = basisFileStream.Read(copyBuffer, 0, (int)Math.Min(copyBuffer.Length, length));
                        if (read == 0)
                        {
                            throw new CorruptFileFormatException("The delta copies past the end of the basis file.");
                        }
                        outputStream.Write(copyBuffer, 0, read);
                        length -= read;
                    }
                });
            outputStream.Flush();
        }
    }
}
