/*
 * Provides AES-style symmetric encryption of UTF-8 text, HMAC-SHA256 signing and checking, random
 * key generation, and reading of hex keys from the web configuration's machineKey section, all as
 * independent static calls. Encrypt and Decrypt must get the same key and IV. CreateMac and
 * ValidateMac must get the same key. Alongside sits a four-part version number
 * (major.minor.build.revision) where build and revision may be absent. It can be parsed, compared,
 * hashed, cloned, printed and round-tripped through XML.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Configuration;
using System.Security.Cryptography;

namespace SiteUpdater
{
    /// <summary>
    /// Stateless helper: every method is static, and each call builds its own algorithm object, so
    /// calls share nothing.
    /// </summary>
    internal class BXCryptoHelper
    {
        /// <summary>
        /// 16 bytes matches the 128-bit block size RijndaelManaged uses by default, which is the IV
        /// length CreateEncryptor and CreateDecryptor expect.
        /// </summary>
        const int IV_SIZE = 16;
        /// <summary>
        /// 16 bytes gives a 128-bit key.
        /// </summary>
        const int ENCRYPTIONKEY_SIZE = 16;
        /// <summary>
        /// 32 bytes, the same length as an HMAC-SHA256 output.
        /// </summary>
        const int VALIDATIONKEY_SIZE = 32;

        /// <summary>
        /// Returns the ciphertext bytes; with the library defaults (CBC, PKCS7) the output is
        /// padded up to a multiple of 16 bytes, so 5 bytes of UTF-8 become 16 and 16 become 32.
        /// </summary>
        public static byte[] Encrypt(byte[] key, byte[] IV, string data)
        {
            RijndaelManaged algorithm = new RijndaelManaged();
            ICryptoTransform transform = algorithm.CreateEncryptor(key, IV);

            MemoryStream encryptedStream = new MemoryStream();
            // Write mode pushes plaintext through the transform into the memory stream, which
            // collects the ciphertext.
            CryptoStream csEncrypt = new CryptoStream(encryptedStream, transform, CryptoStreamMode.Write);

            // this transform needs everything at once (as opposed to a TransformBlock),
            // so we'll just make it one big byte array
            byte[] rawData = Encoding.UTF8.GetBytes(data);
            csEncrypt.Write(rawData, 0, rawData.Length);
            // Pads and emits the last block; without this the final partial block would be missing
            // from the array returned below.
            csEncrypt.FlushFinalBlock();

            // convert the stream into an array of bytes
            return encryptedStream.ToArray();
        }

        /// <summary>
        /// Reverses Encrypt: the key and IV must be the ones used to encrypt, and the bytes are
        /// decoded as UTF-8.
        /// </summary>
        public static string Decrypt(byte[] key, byte[] IV, byte[] data)
        {
            RijndaelManaged algorithm = new RijndaelManaged();
            ICryptoTransform transform = algorithm.CreateDecryptor(key, IV);

            MemoryStream decryptedStream = new MemoryStream();
            CryptoStream csDecrypt = new CryptoStream(decryptedStream, transform, CryptoStreamMode.Write);
            csDecrypt.Write(data, 0, data.Length);
            // Strips the padding; a wrong key, IV or damaged data usually fails here with a
            // CryptographicException rather than yielding text.
            csDecrypt.FlushFinalBlock();

            byte[] decryptedBytes = decryptedStream.ToArray();
            string decryptedData = Encoding.UTF8.GetString(decryptedBytes);

            return decryptedData;
        }

        /// <summary>
        /// The key may be any length, and the result is always 32 bytes for SHA-256.
        /// </summary>
        public static byte[] CreateMac(byte[] key, string data)
        {
            HMACSHA256 algorithm = new HMACSHA256(key);
            byte[] rawData = Encoding.UTF8.GetBytes(data);

            return algorithm.ComputeHash(rawData);
        }

        /// <summary>
        /// Recomputes the MAC over the given text and compares it byte by byte with the stored one,
        /// so any change to the text, key or stored bytes yields false.
        /// </summary>
        public static bool ValidateMac(byte[] key, byte[] storedMac, string data)
        {
            return isSameByteArray(storedMac, CreateMac(key, data));
        }

        /// <summary>
        /// Fills a new array of the size for the requested kind with bytes from the cryptographic
        /// random generator; each call returns fresh bytes.
        /// </summary>
        public static byte[] GenerateKey(BXCryptoKeyType keyType)
        {
            byte[] keyData = null;

            switch (keyType)
            {
                case BXCryptoKeyType.Encryption:
                    keyData = new byte[ENCRYPTIONKEY_SIZE];
                    break;
                case BXCryptoKeyType.Validation:
                    keyData = new byte[VALIDATIONKEY_SIZE];
                    break;
                case BXCryptoKeyType.IV:
                    keyData = new byte[IV_SIZE];
                    break;
            }

            new RNGCryptoServiceProvider().GetBytes(keyData);

            return keyData;
        }

        public static byte[] GetMachineKey(BXCryptoKeyType keyType)
        {
            // Reads the machineKey element from the application's web configuration.
            MachineKeySection section = (MachineKeySection)WebConfigurationManager.GetSection("system.web/machineKey");
            byte[] keyData = null;

            // The section's key strings are parsed as hex, two characters per byte.
            if (keyType == BXCryptoKeyType.Encryption)
                keyData = GetBytes(section.DecryptionKey);
            // Any other key type, such as IV, matches neither check and the method returns null.
            if (keyType == BXCryptoKeyType.Validation)
                keyData = GetBytes(section.ValidationKey);

            return keyData;
        }

        /// <summary>
        /// Arrays of different lengths are unequal; otherwise the first differing byte ends the
        /// loop with false.
        /// </summary>
        private static bool isSameByteArray(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;

            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Pairs characters from the start: "0A1F" gives {0x0A, 0x1F}. With an odd length the last
        /// character is dropped, since length is rounded down.
        /// </summary>
        private static byte[] GetBytes(string hexString)
        {
            int length = hexString.Length / 2;
            byte[] result = new byte[length];

            string hexString2;
            int j = 0;

            // j always points at the first character of the pair for result[i], i.e. j == 2 * i.
            for (int i = 0; i < result.Length; i++)
            {
                hexString2 = new string(new char[] { hexString[j], hexString[j + 1] });

                result[i] = HexToByte(hexString2);

                j += 2;
            }

            return result;
        }

        /// <summary>
        /// Parses one or two hex digits, upper or lower case; a non-hex character makes byte.Parse
        /// throw a FormatException.
        /// </summary>
        private static byte HexToByte(string hex)
        {
            if (hex.Length > 2 || hex.Length <= 0)
                throw new ArgumentException("hex must be 1 or 2 characters in length");
            byte newByte = byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
            return newByte;
        }
    }

    /// <summary>
    /// Version number whose build and revision are optional. It orders field by field: major, then
    /// minor, then build, then revision.
    /// </summary>
    public class BXUpdaterVersion : System.Xml.Serialization.IXmlSerializable, System.ICloneable, System.IComparable, System.IComparable<BXUpdaterVersion>, System.IEquatable<BXUpdaterVersion>
    {
        /// <summary>
        /// build and revision hold -1 when the version was given without them; major and minor are
        /// always at least 0.
        /// </summary>
        private int build;
        private int major;
        private int minor;
        private int revision;
        public BXUpdaterVersion()
        {
            this.build = -1;
            this.revision = -1;
            this.major = 0;
            this.minor = 0;
        }

        /// <summary>
        /// Accepts two to four dot-separated non-negative integers: "1.2" leaves build and revision
        /// at -1, and "1.2.3" sets build to 3 and keeps revision at -1. "1" and "1.2.3.4.5" throw
        /// ArgumentOutOfRangeException, and a non-numeric part throws FormatException from
        /// int.Parse.
        /// </summary>
        public BXUpdaterVersion(string version)
        {
            this.build = -1;
            this.revision = -1;
            if (version == null)
                throw new ArgumentNullException("version");
            var strArray = version.Split(new char[] { '.' });
            int length = strArray.Length;
            if (length < 2 || length > 4)
                throw new ArgumentOutOfRangeException("version");
            this.major = int.Parse(strArray[0], System.Globalization.CultureInfo.InvariantCulture);
            if (this.major < 0)
                throw new ArgumentOutOfRangeException("version");
            this.minor = int.Parse(strArray[1], System.Globalization.CultureInfo.InvariantCulture);
            if (this.minor < 0)
                throw new ArgumentOutOfRangeException("version");
            // length now counts the parts beyond major.minor; each decrement checks whether one
            // more part is present.
            if ((length -= 2) > 0)
            {
                this.build = int.Parse(strArray[2], System.Globalization.CultureInfo.InvariantCulture);
                if (this.build < 0)
                    throw new ArgumentOutOfRangeException("build");
                if (--length > 0)
                {
                    this.revision = int.Parse(strArray[3], System.Globalization.CultureInfo.InvariantCulture);
                    if (this.revision < 0)
                        throw new ArgumentOutOfRangeException("revision");
                }
            }
        }

        public BXUpdaterVersion(int major, int minor)
        {
            this.build = -1;
            this.revision = -1;
            if (major < 0)
                throw new ArgumentOutOfRangeException("major");
            if (minor < 0)
                throw new ArgumentOutOfRangeException("minor");
            this.major = major;
            this.minor = minor;
        }

        public BXUpdaterVersion(int major, int minor, int build)
        {
            this.build = -1;
            this.revision = -1;
            if (major < 0)
                throw new ArgumentOutOfRangeException("major");
            if (minor < 0)
                throw new ArgumentOutOfRangeException("minor");
            if (build < 0)
                throw new ArgumentOutOfRangeException("build");
            this.major = major;
            this.minor = minor;
            this.build = build;
        }

        public BXUpdaterVersion(int major, int minor, int build, int revision)
        {
            this.build = -1;
            this.revision = -1;
            if (major < 0)
                throw new ArgumentOutOfRangeException("major");
            if (minor < 0)
                throw new ArgumentOutOfRangeException("minor");
            if (build < 0)
                throw new ArgumentOutOfRangeException("build");
            if (revision < 0)
                throw new ArgumentOutOfRangeException("revision");
            this.major = major;
            this.minor = minor;
            this.build = build;
            this.revision = revision;
        }

        /// <summary>
        /// All four fields are ints, so the shallow copy is fully independent of the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Because absent parts are -1, a shorter version sorts first: comparing 1.2 with 1.2.0
        /// reaches the build check with -1 against 0 and returns -1. Any non-null object that is
        /// not a BXUpdaterVersion throws.
        /// </summary>
        public int CompareTo(object version)
        {
            if (version == null)
                return 1;
            BXUpdaterVersion value = version as BXUpdaterVersion;
            if (value == (BXUpdaterVersion)null)
                throw new ArgumentException("version");
            if (this.major != value.Major)
            {
                if (this.major > value.Major)
                    return 1;
                return -1;
            }
            if (this.minor != value.Minor)
            {
                if (this.minor > value.Minor)
                    return 1;
                return -1;
            }
            if (this.build != value.build)
            {
                if (this.build > value.Build)
                    return 1;
                return -1;
            }
            if (this.revision == value.Revision)
                return 0;
            if (this.revision > value.Revision)
                return 1;
            return -1;
        }

        public int CompareTo(BXUpdaterVersion value)
        {
            if (value == (BXUpdaterVersion)null)
                return 1;
            if (this.major != value.Major)
            {
                if (this.major > value.Major)
                    return 1;
                return -1;
            }
            if (this.minor != value.Minor)
            {
                if (this.minor > value.Minor)
                    return 1;
                return -1;
            }
            if (this.build != value.Build)
            {
                if (this.build > value.Build)
                    return 1;
                return -1;
            }
            if (this.revision == value.Revision)
                return 0;
            if (this.revision > value.Revision)
                return 1;
            return -1;
        }

        public override bool Equals(object obj)
        {
            // The == used on this cast goes through the overloaded operator, whose reference check
            // handles the null.
            BXUpdaterVersion BXUpdaterVersion = obj as BXUpdaterVersion;
            if (BXUpdaterVersion == (BXUpdaterVersion)null)
                return false;
            if (this.major == BXUpdaterVersion.Major && this.minor == BXUpdaterVersion.Minor && this.build == BXUpdaterVersion.Build)
                return this.revision == BXUpdaterVersion.Revision;
            return false;
        }

        public bool Equals(BXUpdaterVersion obj)
        {
            if (obj == (BXUpdaterVersion)null)
                return false;
            if (this.major == obj.Major && this.minor == obj.Minor && this.build == obj.Build)
                return this.revision == obj.Revision;
            return false;
        }

        public override int GetHashCode()
        {
            int num = 0;
            return num | (this.major & 15) << 28 | (this.minor & (int)byte.MaxValue) << 20 | (this.build & (int)byte.MaxValue) << 12 | this.revision & 4095;
        }

        public static bool operator ==(BXUpdaterVersion v1, BXUpdaterVersion v2)
        {
            // ReferenceEquals avoids recursing into this operator, as v1 == null would.
            if (object.ReferenceEquals((object)v1, (object)null))
                return object.ReferenceEquals((object)v2, (object)null);
            return v1.Equals(v2);
        }

        /// <summary>
        /// Swaps the operands into &lt;, so a null right operand arrives there as v1 and throws
        /// ArgumentNullException.
        /// </summary>
        public static bool operator >(BXUpdaterVersion v1, BXUpdaterVersion v2)
        {
            return v2 < v1;
        }

        public static bool operator >=(BXUpdaterVersion v1, BXUpdaterVersion v2)
        {
            return v2 <= v1;
        }

        public static bool operator !=(BXUpdaterVersion v1, BXUpdaterVersion v2)
        {
            return !(v1 == v2);
        }

        /// <summary>
        /// A null v2 is allowed: CompareTo treats it as smaller, so v1 &lt; null is false.
        /// </summary>
        public static bool operator <(BXUpdaterVersion v1, BXUpdaterVersion v2)
        {
            if (v1 == (BXUpdaterVersion)null)
                throw new ArgumentNullException("v1");

            return v1.CompareTo(v2) < 0;
        }

        public static bool operator <=(BXUpdaterVersion v1, BXUpdaterVersion v2)
        {
            if (v1 == (BXUpdaterVersion)null)
                throw new ArgumentNullException("v1");

            return v1.CompareTo(v2) <= 0;
        }

        /// <summary>
        /// Prints only the parts that were set: 1.2 prints "1.2" and 1.2.3 prints "1.2.3".
        /// </summary>
        public override string ToString()
        {
            if (this.build == -1)
                return this.ToString(2);
            if (this.revision == -1)
                return this.ToString(3);
            return this.ToString(4);
        }

        /// <summary>
        /// Asking for 3 fields when build is absent, or 4 when revision is absent, throws
        /// ArgumentException. So does any count outside 0–4.
        /// </summary>
        public string ToString(int fieldCount)
        {
            switch (fieldCount)
            {
                case 0:
                    return string.Empty;
                case 1:
                    return this.major.ToString();
                case 2:
                    return (this.major + "." + this.minor);
                default:
                    if (this.build == -1)
                        throw new ArgumentException("fieldCount");
                    if (fieldCount == 3)
                        return (this.major + "." + this.minor + "." + this.build);
                    if (this.revision == -1)
                        throw new ArgumentException("fieldCount");
                    if (fieldCount != 4)
                        throw new ArgumentException("fieldCount");
                    return (this.major + "." + this.minor + "." + this.build + "." + this.revision);
            }
        }
        public int Build
        {
            get
            {
                return this.build;
            }

        }
        public int Major
        {
            get
            {
                return this.major;
            }


        }
        /// <summary>
        /// The high 16 bits of revision.
        /// </summary>
        public short MajorRevision
        {
            get
            {
                return (short)(revision >> 16);
            }
        }
        public int Minor
        {
            get
            {
                return this.minor;
            }

        }
        /// <summary>
        /// The low 16 bits of revision.
        /// </summary>
        public short MinorRevision
        {
            get
            {
                return (short)(this.revision & 0xFFFF);
            }
        }
        public int Revision
        {
            get
            {
                return this.revision;
            }
        }

        /// <summary>
        /// No schema is supplied for this custom serialization.
        /// </summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// The serializer calls this positioned on the wrapper element. Read moves inside it, the
        /// inner BXUpdaterVersion element holds the version as a serialized string, and the two
        /// ReadEndElement calls close the inner element and then the wrapper.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            reader.Read();
            reader.ReadStartElement("BXUpdaterVersion");
            string versionStr = (string)BXUpdaterSerializerCache.GetSerializer(typeof(System.String)).Deserialize(reader);
            // Parsing into a temporary object reuses the string constructor's checks before this
            // instance's fields are overwritten.
            var BXUpdaterVersion = new BXUpdaterVersion(versionStr);
            build = BXUpdaterVersion.Build;
            major = BXUpdaterVersion.Major;
            minor = BXUpdaterVersion.Minor;
            revision = BXUpdaterVersion.Revision;
            reader.ReadEndElement();
            reader.ReadEndElement();
        }

        /// <summary>
        /// Writes only the inner element carrying ToString(); the serializer writes the surrounding
        /// wrapper element itself.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("BXUpdaterVersion");
            BXUpdaterSerializerCache.GetSerializer(typeof(System.String)).Serialize(writer, this.ToString());
            writer.WriteEndElement();
        }
    }
}
