/*
 * Carries camera requests and replies between processes as length-prefixed UTF-8 JSON and passes
 * one JPEG frame through named shared memory. CameraWire writes each message as a 4-byte
 * little-endian length followed by at most 64 KiB of JSON. A message is validated before it is
 * serialized and again after it is deserialized, so only well-formed CameraRequest and CameraReply
 * objects cross the stream. SharedCameraFrame is created by one side with access limited to the
 * current user's SID and opened by the other side with the same session GUID. Both then call
 * Write, Read and Clear under a named mutex with a 100 ms timeout. Inside the shared header, the
 * published sequence at offset 24 is written last and cleared first, so readers see either a whole
 * frame or none.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CameraApp.Capture
{
    /// <summary>
    /// Each helper either returns normally or throws, and the message and frame classes below call
    /// them as guard clauses.
    /// </summary>
    internal static class CameraProtocol
    {
        internal static void ValidateIdentity(int version, string request, string session)
        {
            Guid requestId;
            // The version must be 1. The session must be a non-empty GUID in 32-digit "N" form.
            // The request ID may use "N" or hyphenated "D" form but must not be empty. The same
            // local variable is reused for both parses.
            if (version != 1 || !Guid.TryParseExact(session, "N", out requestId) || requestId == Guid.Empty ||
                !(Guid.TryParseExact(request, "N", out requestId) || Guid.TryParseExact(request, "D", out requestId)) ||
                requestId == Guid.Empty)
            {
                throw new InvalidDataException("摄像头通信版本或请求身份无效。");
            }
        }

        internal static Guid ParseSession(string session)
        {
            Guid value;
            // A session is accepted only in "N" form. A bad one throws ArgumentException here,
            // whereas message validation throws InvalidDataException.
            if (!Guid.TryParseExact(session, "N", out value) || value == Guid.Empty) throw new ArgumentException("摄像头会话标识无效。", "session");
            return value;
        }

        internal static void ValidateText(string value, int maximum)
        {
            // Null passes, so callers that need a value check for it themselves, as Validate does
            // for Owner on "start" and for Code.
            if (value == null) return;
            if (value.Length > maximum) throw new InvalidDataException("摄像头通信字段超限。");
            // Any control character, such as a newline or tab, rejects the whole field.
            foreach (char character in value) if (char.IsControl(character)) throw new InvalidDataException("摄像头通信字段含控制字符。");
        }

        internal static void ValidateObjectName(string value)
        {
            // The name must start with the 6-character "Local\" prefix and be at most 240
            // characters in total.
            if (string.IsNullOrEmpty(value) || value.Length > 240 || !value.StartsWith(@"Local\", StringComparison.Ordinal))
            {
                throw new ArgumentException("摄像头共享对象名称无效。");
            }
            // Only ASCII letters, digits, '-', '_' and '.' may follow the prefix. For example,
            // "Local\cam_1" passes, while "Local\a b" fails on the space.
            string suffix = value.Substring(6);
            foreach (char character in suffix)
            {
                if ((character < 'A' || character > 'Z') && (character < 'a' || character > 'z') && (character < '0' || character > '9') &&
                    character != '-' && character != '_' && character != '.')
                {
                    throw new ArgumentException("摄像头共享对象名称无效。");
                }
            }
            // An empty suffix lets the loop pass, so a bare "Local\" is caught here.
            if (value.Length == 6) throw new ArgumentException("摄像头共享对象名称为空。");
        }
    }

    public sealed class CameraRequest
    {
        /// <summary>
        /// The default of 1 lets a new request pass ValidateIdentity without setting Version.
        /// </summary>
        public int Version { get; set; } = 1;
        public string RequestId { get; set; }
        public string Session { get; set; }
        public string Operation { get; set; }
        public string Owner { get; set; }
        public string Moniker { get; set; }
        public string MapName { get; set; }
        public string MutexName { get; set; }

        /// <summary>
        /// Checks identity first, then that Operation is one of six known names, then field
        /// lengths. For "start" it also requires Owner and valid object names.
        /// </summary>
        public void Validate()
        {
            CameraProtocol.ValidateIdentity(Version, RequestId, Session);
            switch (Operation)
            {
                case "hello":
                case "enumerate":
                case "start":
                case "frame":
                case "stop":
                case "shutdown":
                    break;
                default:
                    throw new InvalidDataException("摄像头请求动作无效。");
            }
            CameraProtocol.ValidateText(Owner, 128);
            CameraProtocol.ValidateText(Moniker, 8192);
            CameraProtocol.ValidateText(MapName, 240);
            CameraProtocol.ValidateText(MutexName, 240);
            // Only "start" needs the owner and both shared-object names; other operations may
            // leave them null.
            if (Operation == "start")
            {
                if (string.IsNullOrEmpty(Owner)) throw new InvalidDataException("摄像头请求缺少使用者。");
                CameraProtocol.ValidateObjectName(MapName);
                CameraProtocol.ValidateObjectName(MutexName);
            }
        }
    }

    public sealed class CameraReply
    {
        public int Version { get; set; } = 1;
        public string RequestId { get; set; }
        public string Session { get; set; }
        public string Code { get; set; }
        public CameraDeviceInfo[] Devices { get; set; }
        public long CapturedUtcTicks { get; set; }
        public long Sequence { get; set; }
        public bool Sequential { get; set; }
        public string Error { get; set; }

        /// <summary>
        /// Besides identity, a reply must have a non-empty Code of at most 64 characters and an
        /// Error of at most 2048. Frame metadata must be non-negative, and at most 16 devices, each
        /// with a moniker, may be listed.
        /// </summary>
        public void Validate()
        {
            CameraProtocol.ValidateIdentity(Version, RequestId, Session);
            CameraProtocol.ValidateText(Code, 64);
            // The length check runs first because it lets null through; this line then makes the
            // code required.
            if (string.IsNullOrEmpty(Code)) throw new InvalidDataException("摄像头响应缺少结果。");
            CameraProtocol.ValidateText(Error, 2048);
            // CapturedUtcTicks must lie within the DateTime range, and Sequence must not be
            // negative.
            if (Sequence < 0 || CapturedUtcTicks < 0 || CapturedUtcTicks > DateTime.MaxValue.Ticks) throw new InvalidDataException("摄像头响应帧元数据无效。");
            if (Devices == null) return;
            if (Devices.Length > 16) throw new InvalidDataException("摄像头设备列表超限。");
            foreach (CameraDeviceInfo device in Devices)
            {
                if (device == null || string.IsNullOrEmpty(device.Moniker)) throw new InvalidDataException("摄像头设备信息无效。");
                CameraProtocol.ValidateText(device.Moniker, 8192);
                CameraProtocol.ValidateText(device.Name, 512);
            }
        }
    }

    public sealed class CameraDeviceInfo
    {
        public string Moniker { get; set; }
        public string Name { get; set; }
    }

    public sealed class CameraFrameData
    {
        public byte[] Jpeg { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long CapturedUtcTicks { get; set; }
        public long Sequence { get; set; }
    }

    public static class CameraWire
    {
        /// <summary>
        /// No byte-order mark is written, and invalid bytes throw when decoding. That exception is
        /// an ArgumentException, so ReadAsync reports it as invalid JSON.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        public const int MaximumMessageBytes = 64 * 1024;

        private static JavaScriptSerializer CreateSerializer()
        {
            // A new serializer is built for each call. MaxJsonLength matches the 64 KiB frame
            // limit, and RecursionLimit caps nesting depth at 16.
            return new JavaScriptSerializer { MaxJsonLength = MaximumMessageBytes, RecursionLimit = 16 };
        }

        /// <summary>
        /// Only CameraRequest and CameraReply are accepted. Any other T, or a null value, throws.
        /// </summary>
        private static void Validate<T>(T value)
        {
            CameraRequest request = value as CameraRequest;
            if (request != null) request.Validate();
            else if (value is CameraReply reply) reply.Validate();
            else throw new InvalidDataException("摄像头通信消息类型无效。");
        }

        public static async Task WriteAsync<T>(Stream stream, T value, CancellationToken cancellationToken)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            // Validating before serializing keeps invalid messages off the stream altogether.
            Validate(value);
            byte[] data = Utf8.GetBytes(CreateSerializer().Serialize(value));
            // The limit applies to the encoded UTF-8 bytes, which may exceed the character count
            // for non-ASCII text.
            if (data.Length == 0 || data.Length > MaximumMessageBytes) throw new InvalidDataException("摄像头通信消息超限。");
            // The length is written little-endian; for example, 300 bytes becomes 0x2C, 0x01,
            // 0x00, 0x00.
            byte[] header = { (byte)data.Length, (byte)(data.Length >> 8), (byte)(data.Length >> 16), (byte)(data.Length >> 24) };
            // Cancellation before any byte is written leaves the stream untouched.
            cancellationToken.ThrowIfCancellationRequested();
            await stream.WriteAsync(header, 0, header.Length, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(data, 0, data.Length, cancellationToken).ConfigureAwait(false);
            // Flushing pushes the whole message out to the peer before the method completes.
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// ReadAsync may return fewer bytes than asked for, so this loops until the buffer is full.
        /// A zero-byte read means the stream ended and throws EndOfStreamException, even partway
        /// through a message.
        /// </summary>
        private static async Task ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int count = await stream.ReadAsync(buffer, offset, buffer.Length - offset, cancellationToken).ConfigureAwait(false);
                if (count == 0) throw new EndOfStreamException("摄像头通信连接已结束。");
                offset += count;
            }
        }

        public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken cancellationToken)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            byte[] header = new byte[4];
            await ReadExactlyAsync(stream, header, cancellationToken).ConfigureAwait(false);
            // The header is rebuilt little-endian as an unsigned value, so a high top byte gives a
            // large length rather than a negative one; for example, 0x2C, 0x01, 0, 0 gives 300.
            uint length = (uint)header[0] | ((uint)header[1] << 8) | ((uint)header[2] << 16) | ((uint)header[3] << 24);
            // The length is checked before allocating, so the buffer never exceeds 64 KiB whatever
            // the header says.
            if (length == 0 || length > MaximumMessageBytes) throw new InvalidDataException("摄像头通信消息长度无效。");
            byte[] data = new byte[(int)length];
            await ReadExactlyAsync(stream, data, cancellationToken).ConfigureAwait(false);
            T value;
            // Serializer errors are wrapped, so callers see InvalidDataException for any malformed
            // content.
            try { value = CreateSerializer().Deserialize<T>(Utf8.GetString(data)); }
            catch (ArgumentException error) { throw new InvalidDataException("摄像头通信 JSON 无效。", error); }
            catch (InvalidOperationException error) { throw new InvalidDataException("摄像头通信 JSON 无效。", error); }
            // A JSON literal null deserializes to null and then fails Validate as an invalid
            // message type.
            Validate(value);
            return value;
        }
    }

    /// <summary>固定容量的单帧共享内存；由当前用户 SID 保护，检测到遗弃的写入锁时作废当前帧。</summary>
    public sealed class SharedCameraFrame : IDisposable
    {
        /// <summary>
        /// Capacity is 16,777,216 bytes. After the 128-byte header, up to 16,777,088 JPEG bytes
        /// fit. Header layout: magic at 0, version at 4, 16-byte session at 8, published sequence
        /// at 24, ticks at 32, width at 40, height at 44, length at 48, sequence counter at 56,
        /// SHA-256 digest at 64, and JPEG data from 128.
        /// </summary>
        public const int Capacity = 16 * 1024 * 1024;
        public const int HeaderSize = 128;
        public const int MaximumJpegBytes = Capacity - HeaderSize;
        private const int Magic = 0x43414D46;
        /// <summary>
        /// Every operation waits at most 100 ms for the mutex and then gives up: Write returns 0,
        /// Read returns null and Clear does nothing.
        /// </summary>
        private const int LockTimeoutMilliseconds = 100;
        private readonly byte[] session;
        private readonly MemoryMappedFile mapping;
        private readonly MemoryMappedViewAccessor view;
        private readonly Mutex mutex;
        /// <summary>
        /// This process's highest sequence. Write combines it with the shared counter at offset 56,
        /// so numbers keep rising.
        /// </summary>
        private long lastSequence;
        private bool disposed;
        /// <summary>
        /// This lock serializes Write, Read, Clear and Dispose within one process; the named mutex
        /// serializes them across processes.
        /// </summary>
        private readonly object lifetime = new object();

        private SharedCameraFrame(MemoryMappedFile mapping, Mutex mutex, byte[] session)
        {
            this.mapping = mapping;
            this.mutex = mutex;
            this.session = session;
            view = mapping.CreateViewAccessor(0, Capacity, MemoryMappedFileAccess.ReadWrite);
        }

        /// <summary>
        /// Creates the mapping and mutex for the creating side and stamps the header with magic,
        /// version 1 and the session GUID.
        /// </summary>
        public static SharedCameraFrame Create(string name, string mutexName, string session)
        {
            CameraProtocol.ValidateObjectName(name);
            CameraProtocol.ValidateObjectName(mutexName);
            byte[] sessionBytes = CameraProtocol.ParseSession(session).ToByteArray();
            SecurityIdentifier owner = WindowsIdentity.GetCurrent().User;
            MemoryMappedFileSecurity access = new MemoryMappedFileSecurity();
            // Inheritance is disabled and inherited rules are dropped, so the single rule granting
            // the current user full control is the only entry.
            access.SetAccessRuleProtection(true, false);
            access.AddAccessRule(new AccessRule<MemoryMappedFileRights>(owner, MemoryMappedFileRights.FullControl, AccessControlType.Allow));
            MutexSecurity mutexAccess = new MutexSecurity();
            mutexAccess.SetAccessRuleProtection(true, false);
            mutexAccess.AddAccessRule(new MutexAccessRule(owner, MutexRights.FullControl, AccessControlType.Allow));
            MemoryMappedFile mapping = null;
            Mutex mutex = null;
            try
            {
                // CreateNew fails if the name already exists, so Create never attaches to someone
                // else's mapping.
                mapping = MemoryMappedFile.CreateNew(name, Capacity, MemoryMappedFileAccess.ReadWrite, MemoryMappedFileOptions.None,
                    access, HandleInheritability.None);
                bool createdNew;
                mutex = new Mutex(false, mutexName, out createdNew, mutexAccess);
                // The mutex must also be new; an existing one throws, and the catch releases the
                // mapping.
                if (!createdNew) throw new IOException("摄像头共享互斥名称已被使用。");
                SharedCameraFrame frame = new SharedCameraFrame(mapping, mutex, sessionBytes);
                // These header fields are what Open and every later ValidIdentity compare against.
                frame.view.Write(0, Magic);
                frame.view.Write(4, 1);
                frame.view.WriteArray(8, sessionBytes, 0, sessionBytes.Length);
                return frame;
            }
            catch
            {
                // Both handles are released on any failure, so the names do not stay held.
                if (mutex != null) mutex.Dispose();
                if (mapping != null) mapping.Dispose();
                throw;
            }
        }

        public static SharedCameraFrame Open(string name, string mutexName, string session)
        {
            CameraProtocol.ValidateObjectName(name);
            CameraProtocol.ValidateObjectName(mutexName);
            byte[] sessionBytes = CameraProtocol.ParseSession(session).ToByteArray();
            MemoryMappedFile mapping = null;
            Mutex mutex = null;
            SharedCameraFrame frame = null;
            try
            {
                mapping = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.ReadWrite);
                // Modify and Synchronize are the rights needed to wait on the mutex and release
                // it.
                mutex = Mutex.OpenExisting(mutexName, MutexRights.Modify | MutexRights.Synchronize);
                frame = new SharedCameraFrame(mapping, mutex, sessionBytes);
                // A busy mutex, or one found abandoned, makes Open fail with IOException.
                if (!frame.Acquire()) throw new IOException("摄像头共享帧正忙。");
                // The session comparison runs while the mutex is held, and the mutex is released
                // in every case before returning or throwing.
                try { if (!frame.ValidIdentity()) throw new InvalidDataException("摄像头共享帧会话不匹配。"); }
                finally { mutex.ReleaseMutex(); }
                return frame;
            }
            catch
            {
                // Once the frame exists, its Dispose owns the view, mapping and mutex. Before
                // that, the handles are disposed one by one.
                if (frame != null) frame.Dispose();
                else { if (mutex != null) mutex.Dispose(); if (mapping != null) mapping.Dispose(); }
                throw;
            }
        }

        /// <summary>
        /// Returns the new sequence, or 0 if the mutex was not obtained within 100 ms. Throws
        /// ArgumentException for bad input.
        /// </summary>
        public long Write(byte[] jpeg, int width, int height, long capturedUtcTicks)
        {
            // Input is checked before any lock is taken: size and dimension limits, a timestamp,
            // and JPEG start and end markers.
            if (!ValidMetadata(jpeg == null ? 0 : jpeg.Length, width, height, capturedUtcTicks) || !HasJpegMarkers(jpeg)) throw new ArgumentException("摄像头图片及元数据无效。");
            lock (lifetime)
            {
                ThrowIfDisposed();
                if (!Acquire()) return 0;
                try
                {
                    if (!ValidIdentity()) throw new InvalidDataException("摄像头共享帧会话不匹配。");
                    // Taking the larger of the local and shared counters keeps sequences rising
                    // across instances; for example, local 5 and shared 9 give 10.
                    lastSequence = Math.Max(lastSequence, view.ReadInt64(56));
                    // Stopping at long.MaxValue keeps the increment below from wrapping to a
                    // negative value.
                    if (lastSequence == long.MaxValue) throw new InvalidDataException("摄像头图片序号已用尽。");
                    long sequence = ++lastSequence;
                    // The published sequence and length are zeroed before the payload is
                    // overwritten. If the writer stops partway, readers see an empty slot, not old
                    // metadata over new bytes.
                    Invalidate();
                    view.Write(56, sequence);
                    byte[] digest;
                    // The digest of the JPEG is stored at offset 64 so Read can reject bytes that
                    // do not match.
                    using (SHA256 sha = SHA256.Create()) digest = sha.ComputeHash(jpeg);
                    view.WriteArray(HeaderSize, jpeg, 0, jpeg.Length);
                    view.WriteArray(64, digest, 0, digest.Length);
                    view.Write(32, capturedUtcTicks);
                    view.Write(40, width);
                    view.Write(44, height);
                    view.Write(48, jpeg.Length);
                    // The barrier orders every earlier field write before the sequence at 24 is
                    // published, which makes the frame valid last.
                    Thread.MemoryBarrier();
                    view.Write(24, sequence);
                    return sequence;
                }
                finally { mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Returns null on timeout, session mismatch, an empty slot, out-of-range metadata, missing
        /// JPEG markers or a digest mismatch; otherwise it returns a copy of the frame.
        /// </summary>
        public CameraFrameData Read()
        {
            lock (lifetime)
            {
                ThrowIfDisposed();
                if (!Acquire()) return null;
                try
                {
                if (!ValidIdentity()) return null;
                long sequence = view.ReadInt64(24);
                long capturedUtcTicks = view.ReadInt64(32);
                int width = view.ReadInt32(40);
                int height = view.ReadInt32(44);
                int length = view.ReadInt32(48);
                // Zero marks a slot that was invalidated or never written.
                if (sequence <= 0 || !ValidMetadata(length, width, height, capturedUtcTicks)) return null;
                // ValidMetadata has already capped length at MaximumJpegBytes, so this allocation
                // stays within the mapping.
                byte[] jpeg = new byte[length];
                view.ReadArray(HeaderSize, jpeg, 0, length);
                if (!HasJpegMarkers(jpeg)) return null;
                byte[] recorded = new byte[32];
                view.ReadArray(64, recorded, 0, recorded.Length);
                byte[] digest;
                using (SHA256 sha = SHA256.Create()) digest = sha.ComputeHash(jpeg);
                int difference = 0;
                // All 32 bytes are compared by ORing their XORs with no early exit. The result is
                // zero only when every byte matches.
                for (int i = 0; i < digest.Length; i++) difference |= recorded[i] ^ digest[i];
                if (difference != 0) return null;
                return new CameraFrameData { Jpeg = jpeg, Width = width, Height = height, CapturedUtcTicks = capturedUtcTicks, Sequence = sequence };
                }
                finally { mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Empties the slot only when the session matches; on timeout it returns without doing
        /// anything.
        /// </summary>
        public void Clear()
        {
            lock (lifetime)
            {
                ThrowIfDisposed();
                if (!Acquire()) return;
                try { if (ValidIdentity()) Invalidate(); }
                finally { mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// WaitOne throws AbandonedMutexException when the previous owner ended while holding the
        /// mutex, and the caller then owns it. The possibly half-written frame is invalidated, the
        /// mutex is released, and false is returned so the caller skips this round.
        /// </summary>
        private bool Acquire()
        {
            try { return mutex.WaitOne(LockTimeoutMilliseconds); }
            catch (AbandonedMutexException)
            {
                try { Invalidate(); }
                finally { mutex.ReleaseMutex(); }
                return false;
            }
        }

        /// <summary>
        /// Compares magic, version and all 16 session bytes against what this instance was given.
        /// </summary>
        private bool ValidIdentity()
        {
            if (view.ReadInt32(0) != Magic || view.ReadInt32(4) != 1) return false;
            byte[] recorded = new byte[16];
            view.ReadArray(8, recorded, 0, recorded.Length);
            for (int i = 0; i < recorded.Length; i++) if (recorded[i] != session[i]) return false;
            return true;
        }

        /// <summary>
        /// Clearing the sequence and length is enough, because Read rejects a sequence of 0 and a
        /// length below 4.
        /// </summary>
        private void Invalidate()
        {
            view.Write(24, 0L);
            view.Write(48, 0);
        }

        /// <summary>
        /// Accepts lengths from 4 to MaximumJpegBytes, widths and heights from 1 to 4096, and a
        /// positive timestamp no more than one minute ahead of the current UTC time; a frame
        /// stamped two minutes ahead fails.
        /// </summary>
        private static bool ValidMetadata(int length, int width, int height, long timestamp)
        {
            return length >= 4 && length <= MaximumJpegBytes && width > 0 && width <= 4096 && height > 0 && height <= 4096 &&
                   (long)width * height <= Capacity && timestamp > 0 && timestamp <= DateTime.MaxValue.Ticks &&
                   timestamp <= DateTime.UtcNow.AddMinutes(1).Ticks;
        }

        private static bool HasJpegMarkers(byte[] jpeg)
        {
            // Checks for 0xFF 0xD8 at the start and 0xFF 0xD9 at the end, the JPEG start-of-image
            // and end-of-image markers.
            return jpeg != null && jpeg.Length >= 4 && jpeg[0] == 0xFF && jpeg[1] == 0xD8 && jpeg[jpeg.Length - 2] == 0xFF && jpeg[jpeg.Length - 1] == 0xD9;
        }

        private void ThrowIfDisposed() { if (disposed) throw new ObjectDisposedException(nameof(SharedCameraFrame)); }

        /// <summary>
        /// Taking the lifetime lock makes Dispose wait for any Write, Read or Clear in progress. A
        /// second call does nothing, and later operations throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            lock (lifetime)
            {
                if (disposed) return;
                disposed = true;
                view.Dispose();
                mapping.Dispose();
                mutex.Dispose();
            }
        }
    }
}
