/*
 * Reads the header of an SWF file from a path or a stream and exposes its signature, version,
 * declared length and stage size. The path constructor opens a read-only FileStream, passes it to
 * the stream overload and closes it afterwards. The stream overload rewinds to zero and reads the
 * signature, version and length. It then decodes the frame-size rectangle, either directly or
 * through a DeflateStream when the signature marks compression. Failures are not thrown out of the
 * constructors: they are recorded in Error, and fields not reached keep their defaults.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Nordenex.IO
{
    public class BXSwfFileInfo
    {
        private bool _isCompressed = false;
        private byte _version = 0;
        private uint _fileLength = 0;
        private int _widthInTwips = 0;
        private int _heightInTwips = 0;
        /// <summary>
        /// Stays NoError unless a step records a failure through SetError.
        /// </summary>
        private BXSwfFileInfoError _error = BXSwfFileInfoError.NoError;
        private string _path = string.Empty;
        private string _signature = string.Empty;

        public BXSwfFileInfo(string path)
        {
            Prepare(path);
        }

        public BXSwfFileInfo(Stream s)
        {
            Prepare(s);
        }

        private void Prepare(string path)
        {
            // A null or empty path leaves every field at its default, including Error as NoError.
            if (string.IsNullOrEmpty(path))
                return;

            _path = path;

            Stream s = null;
            try
            {
                s = new FileStream(_path, FileMode.Open, FileAccess.Read);

            }
            catch (FileNotFoundException)
            {
                // A missing file is reported separately from any other open failure, such as
                // denied access or a malformed path.
                SetError(BXSwfFileInfoError.NotFound);
                return;
            }
            catch (Exception)
            {
                SetError(BXSwfFileInfoError.GeneralOpeningError);
                return;
            }

            // Prepare(Stream) catches its own exceptions, so the Close below is reached even after
            // a read failure.
            Prepare(s);
            s.Close();
        }

        private void Prepare(Stream s)
        {
            if (s == null)
                return;

            // Rewinds so reading starts at the signature even when the caller passes a stream that
            // has already moved, which requires a seekable stream.
            s.Position = 0;
            try
            {

                ReadHeader(s);
                if (_error == BXSwfFileInfoError.NoError)
                {
                    if (!_isCompressed)
                    {
                        ReadRectStructure(s);
                    }
                    else
                    {
                        // After the 8-byte header a compressed file holds a zlib stream, but
                        // DeflateStream expects raw deflate data, so the two zlib header bytes are
                        // consumed first.
                        SkipBytes(s, 2); // skip zlib header

                        // Passing true for leaveOpen keeps the underlying stream open when the
                        // DeflateStream is disposed, so the finally block can still reset its
                        // position.
                        using (DeflateStream z = new DeflateStream(s, CompressionMode.Decompress, true))
                        {
                            ReadRectStructure(z);
                        }
                    }
                }
            }
            catch (Exception)
            {
                SetError(BXSwfFileInfoError.GeneralReadingError);
            }
            finally
            {
                // Leaves the stream at its start for the caller, whether reading succeeded or not.
                s.Position = 0;
            }

        }

        private void ReadHeader(Stream s)
        {
            if (s == null)
                throw new ArgumentNullException("s");

            // The first signature byte selects the format: 'C' marks a compressed body, 'F' an
            // uncompressed one, and anything else stops reading with UnknownSignature.
            byte c = ReadByte(s);
            if (c == 0x43) // 'C'
            {
                _isCompressed = true;
            }
            else if (c == 0x46) //'F'
            {
                //not compressed
            }
            else
            {
                SetError(BXSwfFileInfoError.UnknownSignature);
                return;
            }

            // The || short-circuits, so when the second byte is not 'W' the third byte is never
            // read.
            if (ReadByte(s) != 0x57 /*'W'*/ || ReadByte(s) != 0x53 /*'S'*/)
            {
                SetError(BXSwfFileInfoError.UnknownSignature);
                return;
            }

            _signature = _isCompressed ? "CWS" : "FWS";
            _version = ReadByte(s);
            // Four little-endian bytes right after the one-byte version, completing the 8-byte
            // header.
            _fileLength = ReadUInt32(s);
        }

        /// <summary>
        /// Decodes the rectangle that opens the body: a 5-bit count Nbits, then four Nbits-wide
        /// fields xMin, xMax, yMin and yMax packed most significant bit first, with width and
        /// height stored as differences.
        /// </summary>
        private void ReadRectStructure(Stream s)
        {
            if (s == null)
                throw new ArgumentNullException("s");

            int n = 0;          // битов считано 
            int result = 0;
            int bitPos = 2;
            byte Nbits = 0;
            int xMin = 0, xMax = 0, yMin = 0, yMax = 0;
            byte byte0;

            byte0 = ReadByte(s);
            // The top five bits are Nbits; for a first byte of 0x78 (0111 1000) Nbits is 15, and
            // the three low bits, here 000, are the first data bits.
            Nbits = (byte)(byte0 >> 3); // /8
            byte0 = (byte)(byte0 & 0x07);
            // Moves the three leftover bits to the top so the loop always tests bit 0x80; bitPos
            // counts the valid bits left below the current one, starting at 2 for these three.
            byte0 <<= 5;

            for (int k = 0; k < 4; k++)
            {
                for (int i = 0; i < Nbits; i++)
                {
                    if ((byte0 & 0x80) == 0x80)
                        result += 1 << Nbits - n - 1;
                    byte0 <<= 1;
                    byte0 &= 0xFF;
                    bitPos--;
                    n++;

                    // Once the current byte's bits are spent, the next byte is loaded, so a field
                    // may span byte boundaries.
                    if (bitPos < 0)
                    {
                        byte0 = ReadByte(s);
                        bitPos = 7;
                    }
                }

                switch (k)
                {
                    case 0:
                        xMin = result;
                        break;
                    case 1:
                        xMax = result;
                        break;
                    case 2:
                        yMin = result;
                        break;
                    case 3:
                        yMax = result;
                        break;
                }
                // Counters reset so that the next field is accumulated from zero.
                n = 0;
                result = 0;

            }

            // For example, xMin 0 and xMax 11000 give a width of 11000 twips.
            _widthInTwips = xMax - xMin;
            _heightInTwips = yMax - yMin;

        }

        private static byte ReadByte(Stream s)
        {
            if (s == null)
                throw new ArgumentNullException("s");

            return (byte)s.ReadByte();
        }

        private static uint ReadUInt32(Stream s)
        {
            if (s == null)
                throw new ArgumentNullException("s");

            // Little-endian: bytes 10 00 00 00 yield 16.
            return (uint)(s.ReadByte() | (s.ReadByte() << 8) | (s.ReadByte() << 16) | (s.ReadByte() << 24));
        }

        private static void SkipBytes(Stream s, int count)
        {
            if (s == null)
                throw new ArgumentNullException("s");

            while (count-- > 0)
                s.ReadByte();
        }

        public string Path
        {
            get { return _path; }
        }

        public bool IsCompressed
        {
            get { return _isCompressed; }
        }

        public string Signature
        {
            get { return _signature; }
        }

        public byte Version
        {
            get { return _version; }
        }

        public uint FileLength
        {
            get { return _fileLength; }
        }

        public int WidthInTwips
        {
            get { return _widthInTwips; }
        }

        public int Width
        {
            // Twenty twips per pixel, truncated by integer division: both 11000 and 11019 twips
            // give 550.
            get { return _widthInTwips / 20; }
        }

        public int HeightInTwips
        {
            get { return _heightInTwips; }
        }

        public int Height
        {
            get { return _heightInTwips / 20; }
        }


        public BXSwfFileInfoError Error
        {
            get { return _error; }
        }

        private void SetError(BXSwfFileInfoError error)
        {
            _error = error;
        }
    }
}
