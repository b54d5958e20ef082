using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Updater.Shell
{
    /// <summary>
    /// How the target's window is first shown. Stored in the link header's ShowCommand field.
    /// </summary>
    public enum LinkDisplayMode
    {
        Normal = 1,
        Maximized = 3,
        Minimized = 7
    }

    /// <summary>
    /// Reads and writes shell link (.lnk) files in the [MS-SHLLINK] binary format, in managed
    /// code only, so it behaves the same on Windows and Mono. The target is written as the local
    /// base path of a LinkInfo structure (ANSI and Unicode). A LinkTargetIDList in a loaded file
    /// is skipped and not written back, so Windows resolves a saved link by its path.
    /// </summary>
    public class ShellLink : IDisposable
    {
        private const int HeaderSize = 0x4C;
        private const int LinkInfoHeaderSize = 0x24;
        private const uint HasLinkTargetIdList = 0x01;
        private const uint HasLinkInfo = 0x02;
        private const uint HasName = 0x04;
        private const uint HasRelativePath = 0x08;
        private const uint HasWorkingDir = 0x10;
        private const uint HasArguments = 0x20;
        private const uint HasIconLocation = 0x40;
        private const uint IsUnicode = 0x80;

        // RunInSeparateProcess, RunAsUser and RunWithShimLayer say how the target runs, not where
        // it is, so they survive a load and re-save.
        private const uint KeptFlags = 0x800 | 0x2000 | 0x20000;

        private const uint EnvironmentBlockSignature = 0xA0000001;
        private const uint PropertyStoreBlockSignature = 0xA0000009;
        private const uint PropertyStorageVersion = 0x53505331;
        private const uint AppUserModelIdPid = 5;
        private const ushort VtLpwstr = 0x1F;

        // Console, ConsoleFE and Shim blocks don't depend on the target, so they are written back.
        private static readonly uint[] _keptBlockSignatures = { 0xA0000002, 0xA0000004, 0xA0000008 };
        private static readonly Guid _linkClsid = new Guid("00021401-0000-0000-C000-000000000046");
        private static readonly Guid _appUserModelFormatId = new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3");

        private string _target = "";
        private string _arguments = "";
        private string _workingDirectory = "";
        private string _description = "";
        private string _iconPath = "";
        private uint _keptFlags;
        private readonly List<byte[]> _keptBlocks = new List<byte[]>();

        // Property store values, each kept as its raw TypedPropertyValue bytes. A value named by
        // string is kept the same way (name size as Id, name in front of the value), so it is
        // written back unchanged.
        private readonly List<(Guid FormatId, uint Id, byte[] Value)> _properties = new List<(Guid FormatId, uint Id, byte[] Value)>();

        public ShellLink()
        {
        }

        /// <summary>
        /// Loads the given .lnk file. Throws InvalidDataException when it is not a shell link.
        /// </summary>
        public ShellLink(string lnkFile)
        {
            byte[] data = File.ReadAllBytes(lnkFile);
            try
            {
                Parse(data);
            }
            catch (Exception ex)
            {
                throw new InvalidDataException($"'{lnkFile}' is not a valid shell link.", ex);
            }
            ShortCutFile = lnkFile;
        }

        public string Target { get => _target; set => _target = value ?? ""; }

        public string Arguments { get => _arguments; set => _arguments = value ?? ""; }

        public string WorkingDirectory { get => _workingDirectory; set => _workingDirectory = value ?? ""; }

        public string Description { get => _description; set => _description = value ?? ""; }

        public string IconPath { get => _iconPath; set => _iconPath = value ?? ""; }

        public int IconIndex { get; set; }

        public LinkDisplayMode DisplayMode { get; set; } = LinkDisplayMode.Normal;

        public Keys HotKey { get; set; }

        /// <summary>
        /// The .lnk file this link was loaded from, and the file Save() writes to.
        /// </summary>
        public string ShortCutFile { get; set; }

        public Icon LargeIcon => LoadIcon(32);

        public Icon SmallIcon => LoadIcon(16);

        /// <summary>
        /// Returns System.AppUserModel.ID from the link's property store, or null when not set.
        /// </summary>
        public string GetAppUserModelId()
        {
            var property = _properties.FirstOrDefault(IsAppUserModelId);
            return property.Value == null ? null : ReadLpwstr(property.Value);
        }

        /// <summary>
        /// Sets System.AppUserModel.ID as a VT_LPWSTR; null or empty removes it.
        /// </summary>
        public void SetAppUserModelId(string id)
        {
            int index = _properties.FindIndex(IsAppUserModelId);
            _properties.RemoveAll(IsAppUserModelId);
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            _properties.Insert(index < 0 ? _properties.Count : index, (_appUserModelFormatId, AppUserModelIdPid, EncodeLpwstr(id)));
        }

        public void DumpProps()
        {
            foreach (var property in _properties)
            {
                string value = ReadLpwstr(property.Value) ?? BitConverter.ToString(property.Value);
                Console.WriteLine("{0:B} {1} = {2}", property.FormatId, property.Id, value);
            }
        }

        public void Save(string lnkFile)
        {
            ShortCutFile = lnkFile;
            Save();
        }

        public void Save()
        {
            File.WriteAllBytes(ShortCutFile, ToBytes());
        }

        /// <summary>
        /// Holds no unmanaged resources. The link's values stay readable after disposal.
        /// </summary>
        public void Dispose()
        {
        }

        private static bool IsAppUserModelId((Guid FormatId, uint Id, byte[] Value) property)
        {
            return property.FormatId == _appUserModelFormatId && property.Id == AppUserModelIdPid;
        }

        private Icon LoadIcon(int size)
        {
            bool isIcoFile = _iconPath.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) && File.Exists(_iconPath);
            return isIcoFile ? new Icon(_iconPath, new Size(size, size)) : null;
        }

        private void Parse(byte[] data)
        {
            var reader = new BinaryReader(new MemoryStream(data));
            if (data.Length < HeaderSize || reader.ReadInt32() != HeaderSize || new Guid(reader.ReadBytes(16)) != _linkClsid)
            {
                throw new InvalidDataException("The file has no shell link header.");
            }

            uint flags = reader.ReadUInt32();
            _keptFlags = flags & KeptFlags;
            // FileAttributes, the three file times and FileSize describe the target; Save()
            // takes them from the target file itself.
            reader.ReadBytes(4 + 8 * 3 + 4);
            IconIndex = reader.ReadInt32();
            uint showCommand = reader.ReadUInt32();
            DisplayMode = showCommand == 3 || showCommand == 7 ? (LinkDisplayMode)showCommand : LinkDisplayMode.Normal;
            HotKey = ToKeys(reader.ReadUInt16());
            reader.ReadBytes(10);

            if ((flags & HasLinkTargetIdList) != 0)
            {
                ReadExact(reader, reader.ReadUInt16());
            }
            if ((flags & HasLinkInfo) != 0)
            {
                int linkInfoSize = reader.ReadInt32();
                reader.BaseStream.Seek(-4, SeekOrigin.Current);
                _target = ReadLinkInfoPath(ReadExact(reader, linkInfoSize));
            }

            bool unicode = (flags & IsUnicode) != 0;
            _description = (flags & HasName) != 0 ? ReadCountedString(reader, unicode) : "";
            if ((flags & HasRelativePath) != 0)
            {
                ReadCountedString(reader, unicode);
            }
            _workingDirectory = (flags & HasWorkingDir) != 0 ? ReadCountedString(reader, unicode) : "";
            _arguments = (flags & HasArguments) != 0 ? ReadCountedString(reader, unicode) : "";
            _iconPath = (flags & HasIconLocation) != 0 ? ReadCountedString(reader, unicode) : "";

            while (reader.BaseStream.Position + 4 <= data.Length)
            {
                int blockSize = reader.ReadInt32();
                if (blockSize < 8)
                {
                    break;
                }

                reader.BaseStream.Seek(-4, SeekOrigin.Current);
                byte[] block = ReadExact(reader, blockSize);
                uint signature = BitConverter.ToUInt32(block, 4);
                if (signature == PropertyStoreBlockSignature)
                {
                    ReadPropertyStore(block);
                }
                else if (signature == EnvironmentBlockSignature && _target.Length == 0)
                {
                    // TargetUnicode follows the 260-byte TargetAnsi field.
                    _target = ReadUnicodeZ(block, 8 + 260);
                }
                else if (Array.IndexOf(_keptBlockSignatures, signature) >= 0)
                {
                    _keptBlocks.Add(block);
                }
            }
        }

        /// <summary>
        /// Returns the target path of a LinkInfo structure: the local base path, or the network
        /// share name, followed by the common path suffix. Unicode fields are preferred.
        /// </summary>
        private static string ReadLinkInfoPath(byte[] info)
        {
            bool hasUnicode = BitConverter.ToInt32(info, 4) >= LinkInfoHeaderSize;
            uint linkInfoFlags = BitConverter.ToUInt32(info, 8);
            string basePath = "";
            if ((linkInfoFlags & 1) != 0)
            {
                int unicodeOffset = hasUnicode ? BitConverter.ToInt32(info, 28) : 0;
                basePath = unicodeOffset != 0 ? ReadUnicodeZ(info, unicodeOffset) : ReadAnsiZ(info, BitConverter.ToInt32(info, 16));
            }
            else if ((linkInfoFlags & 2) != 0)
            {
                int network = BitConverter.ToInt32(info, 20);
                int netNameOffset = BitConverter.ToInt32(info, network + 8);
                basePath = netNameOffset > 0x14 ? ReadUnicodeZ(info, network + BitConverter.ToInt32(info, network + 20)) : ReadAnsiZ(info, network + netNameOffset);
            }

            int suffixUnicodeOffset = hasUnicode ? BitConverter.ToInt32(info, 32) : 0;
            string suffix = suffixUnicodeOffset != 0 ? ReadUnicodeZ(info, suffixUnicodeOffset) : ReadAnsiZ(info, BitConverter.ToInt32(info, 24));
            bool needsSeparator = basePath.Length > 0 && suffix.Length > 0 && !basePath.EndsWith("\\");
            return needsSeparator ? basePath + "\\" + suffix : basePath + suffix;
        }

        /// <summary>
        /// Reads a serialized property store: property storages, each a run of values, both
        /// ended by a zero size.
        /// </summary>
        private void ReadPropertyStore(byte[] block)
        {
            int storage = 8;
            while (storage + 4 <= block.Length && BitConverter.ToInt32(block, storage) != 0)
            {
                int storageSize = BitConverter.ToInt32(block, storage);
                if (storageSize < 24 || BitConverter.ToUInt32(block, storage + 4) != PropertyStorageVersion)
                {
                    throw new InvalidDataException("Malformed property storage.");
                }

                var formatId = new Guid(Slice(block, storage + 8, 16));
                int value = storage + 24;
                int end = storage + storageSize;
                while (value + 4 <= end && BitConverter.ToInt32(block, value) != 0)
                {
                    int valueSize = BitConverter.ToInt32(block, value);
                    uint id = BitConverter.ToUInt32(block, value + 4);
                    _properties.Add((formatId, id, Slice(block, value + 9, valueSize - 9)));
                    value += valueSize;
                }
                storage = end;
            }
        }

        private byte[] ToBytes()
        {
            uint flags = IsUnicode | _keptFlags
                | (_target.Length > 0 ? HasLinkInfo : 0)
                | (_description.Length > 0 ? HasName : 0)
                | (_workingDirectory.Length > 0 ? HasWorkingDir : 0)
                | (_arguments.Length > 0 ? HasArguments : 0)
                | (_iconPath.Length > 0 ? HasIconLocation : 0);
            bool isFile = File.Exists(_target);
            bool exists = isFile || Directory.Exists(_target);

            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(HeaderSize);
                writer.Write(_linkClsid.ToByteArray());
                writer.Write(flags);
                writer.Write(exists ? (uint)File.GetAttributes(_target) : 0u);
                writer.Write(exists ? File.GetCreationTimeUtc(_target).ToFileTimeUtc() : 0L);
                writer.Write(exists ? File.GetLastAccessTimeUtc(_target).ToFileTimeUtc() : 0L);
                writer.Write(exists ? File.GetLastWriteTimeUtc(_target).ToFileTimeUtc() : 0L);
                writer.Write(isFile ? (uint)new FileInfo(_target).Length : 0u);
                writer.Write(IconIndex);
                writer.Write((uint)DisplayMode);
                writer.Write(FromKeys(HotKey));
                writer.Write(new byte[10]);

                if (_target.Length > 0)
                {
                    WriteLinkInfo(writer, _target);
                }
                foreach (string value in new[] { _description, _workingDirectory, _arguments, _iconPath })
                {
                    if (value.Length > ushort.MaxValue)
                    {
                        throw new InvalidOperationException("A shell link string is limited to 65535 characters.");
                    }
                    if (value.Length > 0)
                    {
                        writer.Write((ushort)value.Length);
                        writer.Write(Encoding.Unicode.GetBytes(value));
                    }
                }

                foreach (byte[] block in _keptBlocks)
                {
                    writer.Write(block);
                }
                if (_properties.Count > 0)
                {
                    WritePropertyStore(writer);
                }
                writer.Write(0);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Writes a LinkInfo with a VolumeID (fixed drive, no serial, empty label), the path as
        /// LocalBasePath and LocalBasePathUnicode, and empty common path suffixes.
        /// </summary>
        private static void WriteLinkInfo(BinaryWriter writer, string path)
        {
            byte[] volumeId = { 0x11, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0x10, 0, 0, 0, 0 };
            byte[] ansiPath = Encoding.Default.GetBytes(path + "\0");
            byte[] unicodePath = Encoding.Unicode.GetBytes(path + "\0");
            int localBasePath = LinkInfoHeaderSize + volumeId.Length;
            int suffix = localBasePath + ansiPath.Length;
            int localBasePathUnicode = suffix + 1;
            int suffixUnicode = localBasePathUnicode + unicodePath.Length;

            // LinkInfoSize, LinkInfoHeaderSize, LinkInfoFlags (VolumeIDAndLocalBasePath), then the
            // offsets of VolumeID, LocalBasePath, CommonNetworkRelativeLink (none),
            // CommonPathSuffix, LocalBasePathUnicode and CommonPathSuffixUnicode.
            int[] header = { suffixUnicode + 2, LinkInfoHeaderSize, 1, LinkInfoHeaderSize, localBasePath, 0, suffix, localBasePathUnicode, suffixUnicode };
            foreach (int field in header)
            {
                writer.Write(field);
            }
            writer.Write(volumeId);
            writer.Write(ansiPath);
            writer.Write((byte)0);
            writer.Write(unicodePath);
            writer.Write((ushort)0);
        }

        /// <summary>
        /// Writes the PropertyStoreDataBlock: one property storage per format id, in the order
        /// the format ids first appear.
        /// </summary>
        private void WritePropertyStore(BinaryWriter writer)
        {
            var store = new MemoryStream();
            var storeWriter = new BinaryWriter(store);
            foreach (var storage in _properties.GroupBy(p => p.FormatId))
            {
                var values = new MemoryStream();
                var valuesWriter = new BinaryWriter(values);
                foreach (var property in storage)
                {
                    valuesWriter.Write(9 + property.Value.Length);
                    valuesWriter.Write(property.Id);
                    valuesWriter.Write((byte)0);
                    valuesWriter.Write(property.Value);
                }
                valuesWriter.Write(0);

                storeWriter.Write(24 + (int)values.Length);
                storeWriter.Write(PropertyStorageVersion);
                storeWriter.Write(storage.Key.ToByteArray());
                storeWriter.Write(values.ToArray());
            }
            storeWriter.Write(0);

            writer.Write(8 + (int)store.Length);
            writer.Write(PropertyStoreBlockSignature);
            writer.Write(store.ToArray());
        }

        /// <summary>
        /// Encodes a TypedPropertyValue of type VT_LPWSTR: the length in characters including the
        /// terminator, then the UTF-16 characters padded to a multiple of 4 bytes.
        /// </summary>
        private static byte[] EncodeLpwstr(string value)
        {
            byte[] characters = Encoding.Unicode.GetBytes(value + "\0");
            byte[] result = new byte[8 + ((characters.Length + 3) & ~3)];
            BitConverter.GetBytes((uint)VtLpwstr).CopyTo(result, 0);
            BitConverter.GetBytes(value.Length + 1).CopyTo(result, 4);
            characters.CopyTo(result, 8);
            return result;
        }

        /// <summary>
        /// Returns the string of a VT_LPWSTR TypedPropertyValue, or null for any other value.
        /// </summary>
        private static string ReadLpwstr(byte[] value)
        {
            if (value.Length < 8 || BitConverter.ToUInt16(value, 0) != VtLpwstr)
            {
                return null;
            }
            int byteCount = Math.Min(BitConverter.ToInt32(value, 4), (value.Length - 8) / 2) * 2;
            return Encoding.Unicode.GetString(value, 8, Math.Max(byteCount, 0)).TrimEnd('\0');
        }

        /// <summary>
        /// HotKeyFlags hold the virtual key code in the low byte and HOTKEYF_SHIFT (1),
        /// HOTKEYF_CONTROL (2) and HOTKEYF_ALT (4) in the high byte.
        /// </summary>
        private static Keys ToKeys(ushort hotKey)
        {
            int modifiers = hotKey >> 8;
            return (Keys)(hotKey & 0xFF)
                | ((modifiers & 1) != 0 ? Keys.Shift : Keys.None)
                | ((modifiers & 2) != 0 ? Keys.Control : Keys.None)
                | ((modifiers & 4) != 0 ? Keys.Alt : Keys.None);
        }

        private static ushort FromKeys(Keys keys)
        {
            int modifiers = ((keys & Keys.Shift) != 0 ? 1 : 0) | ((keys & Keys.Control) != 0 ? 2 : 0) | ((keys & Keys.Alt) != 0 ? 4 : 0);
            return (ushort)(((int)keys & 0xFF) | modifiers << 8);
        }

        private static string ReadCountedString(BinaryReader reader, bool unicode)
        {
            int count = reader.ReadUInt16();
            return unicode ? Encoding.Unicode.GetString(ReadExact(reader, count * 2)) : Encoding.Default.GetString(ReadExact(reader, count));
        }

        private static string ReadAnsiZ(byte[] data, int offset)
        {
            int end = Array.IndexOf(data, (byte)0, offset);
            return Encoding.Default.GetString(data, offset, (end < 0 ? data.Length : end) - offset);
        }

        private static string ReadUnicodeZ(byte[] data, int offset)
        {
            int end = offset;
            while (end + 1 < data.Length && (data[end] != 0 || data[end + 1] != 0))
            {
                end += 2;
            }
            return Encoding.Unicode.GetString(data, offset, end - offset);
        }

        private static byte[] ReadExact(BinaryReader reader, int count)
        {
            byte[] bytes = reader.ReadBytes(count);
            if (bytes.Length != count)
            {
                throw new EndOfStreamException();
            }
            return bytes;
        }

        private static byte[] Slice(byte[] data, int offset, int count)
        {
            byte[] result = new byte[count];
            Array.Copy(data, offset, result, 0, count);
            return result;
        }
    }
}
