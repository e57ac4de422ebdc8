// Stand-in for Managed DirectX's DirectSound and the sound card behind it, with only what
// DirectSoundMethods calls. The sound card is the folder named by DIRECTSOUND_DEVICES (the current
// folder when unset): each *.raw file in it is a capture device, and what plays is appended to
// speakers.pcm there.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Microsoft.DirectX.DirectSound
{
    public enum WaveFormatTag { Pcm = 1 }
    public enum LockFlag { None, EntireBuffer }
    public enum BufferPlayFlags { Default }
    public enum CooperativeLevel { Normal, Priority }

    public struct WaveFormat
    {
        public WaveFormatTag FormatTag;
        public short Channels;
        public int SamplesPerSecond;
        public int AverageBytesPerSecond;
        public short BlockAlign;
        public short BitsPerSample;
    }

    public struct DeviceInformation
    {
        public string Description;
        public Guid DriverGuid;
        internal string FileName;
    }

    public struct BufferPositionNotify
    {
        public int Offset;
        public IntPtr EventNotifyHandle;
    }

    public class CaptureBufferDescription
    {
        public WaveFormat Format;
        public int BufferBytes;
    }

    public class BufferDescription
    {
        public WaveFormat Format;
        public int BufferBytes;
        public bool DeferLocation;
        public bool GlobalFocus;
        public bool ControlVolume;
    }

    public class CaptureDevicesCollection
    {
        internal static string Folder
        {
            get { return Environment.GetEnvironmentVariable("DIRECTSOUND_DEVICES") ?? "."; }
        }
        internal readonly DeviceInformation[] Devices = Directory.GetFiles(Folder, "*.raw")
            .Select(f => new DeviceInformation { Description = Path.GetFileNameWithoutExtension(f), DriverGuid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(f)))), FileName = f })
            .OrderBy(d => d.Description, StringComparer.Ordinal).ToArray();

        public int Count
        {
            get { return Devices.Length; }
        }
        public DeviceInformation this[int index]
        {
            get { return Devices[index]; }
        }
    }

    public class Capture
    {
        internal readonly byte[] Data;

        public Capture(Guid driverGuid)
        {
            Data = File.ReadAllBytes(new CaptureDevicesCollection().Devices.First(d => d.DriverGuid == driverGuid).FileName);
        }
    }

    public class CaptureBuffer
    {
        public readonly CaptureBufferDescription Caps;
        internal BufferPositionNotify[] Positions = new BufferPositionNotify[0];
        private readonly byte[] _ring;
        private readonly byte[] _source;
        private volatile bool _capturing;

        public CaptureBuffer(CaptureBufferDescription description, Capture capture)
        {
            if (capture == null)
                throw new ArgumentNullException("capture");
            Caps = description;
            _ring = new byte[description.BufferBytes];
            _source = capture.Data;
        }

        /// <summary>
        /// Captures the device's bytes, then silence, into the ring at the format's byte rate on a
        /// background thread, signalling each notification whose offset it writes.
        /// </summary>
        public void Start(bool looping)
        {
            // The looping argument is ignored in this stub, and the ring always wraps; in
            // DirectSound, a capture buffer started without looping stops when it reaches the end
            // of the buffer.
            _capturing = true;
            new Thread(() =>
                       {
                           var clock = Stopwatch.StartNew();
                           long captured = 0;
                           while (_capturing)
                           {
                               var due = (long) (clock.Elapsed.TotalSeconds*Caps.Format.AverageBytesPerSecond);
                               for (; captured < due; captured++)
                               {
                                   var position = (int) (captured%_ring.Length);
                                   _ring[position] = captured < _source.Length ? _source[captured] : (byte) 0;
                                   foreach (var notify in Positions)
                                       if (notify.Offset == position)
                                           new EventWaitHandle(false, EventResetMode.AutoReset) {SafeWaitHandle = new SafeWaitHandle(notify.EventNotifyHandle, false)}.Set();
                               }
                               Thread.Sleep(10);
                           }
                       }) {IsBackground = true}.Start();
        }

        public void Stop()
        {
            _capturing = false;
        }

        /// <summary>
        /// This stub ignores returnedDataType and the lock flag and always returns a byte array of
        /// ranks[0] elements. DirectSound instead returns an array of the requested element type.
        /// </summary>
        public Array Read(int offset, Type returnedDataType, LockFlag flag, params int[] ranks)
        {
            var data = new byte[ranks[0]];
            for (var i = 0; i < data.Length; i++)
                data[i] = _ring[(offset + i)%_ring.Length];
            return data;
        }
    }

    public class Notify
    {
        private readonly CaptureBuffer _buffer;

        public Notify(CaptureBuffer buffer)
        {
            _buffer = buffer;
        }

        public void SetNotificationPositions(BufferPositionNotify[] positions)
        {
            _buffer.Positions = positions;
        }
    }

    public class Device
    {
        /// <summary>
        /// No other program shares the speakers here, so the level changes nothing.
        /// </summary>
        public void SetCooperativeLevel(IntPtr owner, CooperativeLevel level)
        {
        }
    }

    public class SecondaryBuffer
    {
        /// <summary>
        /// Hundredths of a decibel; 0 is full volume.
        /// </summary>
        public int Volume;
        private readonly byte[] _data;
        private int _position;

        /// <summary>
        /// This stub ignores ControlVolume, so Volume still takes effect without it. DirectSound
        /// rejects volume changes on a buffer created without that flag.
        /// </summary>
        public SecondaryBuffer(BufferDescription description, Device device)
        {
            _data = new byte[description.BufferBytes];
        }

        public void Write(int offset, Array data, LockFlag flag)
        {
            Array.Copy(data, 0, _data, offset, data.Length);
        }

        public void SetCurrentPosition(int position)
        {
            _position = position;
        }

        /// <summary>
        /// Plays once from the current position: appends the 16-bit samples, scaled by the volume,
        /// to speakers.pcm.
        /// </summary>
        public void Play(int priority, BufferPlayFlags flags)
        {
            var scale = Math.Pow(10, Volume/2000.0);
            var played = new byte[_data.Length - _position];
            for (var i = 0; i + 1 < played.Length; i += 2)
                BitConverter.TryWriteBytes(played.AsSpan(i), (short) Math.Round(BitConverter.ToInt16(_data, _position + i)*scale));
            File.AppendAllBytes(Path.Combine(CaptureDevicesCollection.Folder, "speakers.pcm"), played);
        }
    }
}
