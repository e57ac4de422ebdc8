/*
 * Captures stereo 16-bit PCM at 96 kHz from the first recording device whose description matches a
 * given text, and plays it straight back through a DirectSound output buffer. InitEchoService
 * sizes the buffers, sets up two capture notifications and starts a background thread. On each
 * notification, the thread copies one half of the capture buffer into the whole output buffer and
 * restarts playback from its start. The shared IsReady flag keeps that loop running;
 * StopEchoService clears it and waits for the thread to end.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.DirectX.DirectSound;

namespace USBFM
{
    public static class DirectSoundMethods
    {
        /// <summary>
        /// Number of notify-sized chunks in the capture buffer; the output buffer holds half as
        /// many.
        /// </summary>
        private const int NUM_BUFFERS = 16;

        private static int _dwNotifySize;
        private static int _dwOutputBufferSize;
        private static int _dwCaptureBufferSize;
        private static Thread _dwCaptureThread;

        private static CaptureBuffer _dwCapBuffer;
        private static SecondaryBuffer _dwDevBuffer;
        private static bool _isReady;

        /// <summary>
        /// Loop condition of the capture thread; InitEchoService sets it true and StopEchoService
        /// sets it false.
        /// </summary>
        public static bool IsReady
        {
            get { return _isReady; }
            set { _isReady = value; }
        }
        /// <summary>
        /// Returns -1 and ignores writes until InitEchoService has created the output buffer.
        /// </summary>
        public static int Volume
        {
            get
            {
                if(_dwDevBuffer!=null)
                    return _dwDevBuffer.Volume;
                return -1;              
            }
            set
            {
                if(_dwDevBuffer!=null)
                    _dwDevBuffer.Volume = value;
            }
        }
		
		public static void InitEchoService(string captureDescriptor)
		{
			// Samples are 16-bit: BlockAlign is 2*2 = 4 bytes and AverageBytesPerSecond is
			// 96000*4 = 384000.
			var waveFormat = new WaveFormat { SamplesPerSecond = 96000, BitsPerSample = 16, Channels = 2, FormatTag = WaveFormatTag.Pcm };
			waveFormat.BlockAlign = (short) (waveFormat.Channels*(waveFormat.BitsPerSample/8));
			waveFormat.AverageBytesPerSecond = waveFormat.SamplesPerSecond*waveFormat.BlockAlign;
			// One eighth of a second, but at least 4096 bytes, then cut down to a whole number of
			// sample frames: 384000/8 = 48000, and 48000 % 4 = 0, so it stays 48000.
			_dwNotifySize = Math.Max(4096, waveFormat.AverageBytesPerSecond/8);
			_dwNotifySize -= _dwNotifySize%waveFormat.BlockAlign;
			// 16*48000 = 768000 bytes, two seconds of capture; the output buffer gets 384000
			// bytes, exactly one half of it.
			_dwCaptureBufferSize = NUM_BUFFERS*_dwNotifySize;
			_dwOutputBufferSize = NUM_BUFFERS*_dwNotifySize/2;
			Capture capture = null;
			var captures = new CaptureDevicesCollection();
			// Takes the first device whose description contains the text, ignoring case; with no
			// match, capture stays null.
			for (var i = 0; i < captures.Count; i++)
			{
				if (captures[i].Description.ToLower().Contains(captureDescriptor.ToLower()))
				{
					capture = new Capture(captures[i].DriverGuid);
					break;
				}
			}
			var captureDescription = new CaptureBufferDescription {Format = waveFormat, BufferBytes = _dwCaptureBufferSize};
			_dwCapBuffer = new CaptureBuffer(captureDescription, capture);
			var device = new Device();
			// Priority level is requested against the desktop window handle obtained from user32.
			device.SetCooperativeLevel(Native.GetDesktopWindow(), CooperativeLevel.Priority);
			// GlobalFocus keeps sound playing while another window has focus, and ControlVolume
			// lets the Volume property change the level.
			var bufferDescription = new BufferDescription {BufferBytes = _dwOutputBufferSize, Format = waveFormat, DeferLocation = true, GlobalFocus = true, ControlVolume = true};
			_dwDevBuffer = new SecondaryBuffer(bufferDescription, device);
			var autoResetEvent = new AutoResetEvent(false);
			var notify = new Notify(_dwCapBuffer);
			// Notifications fire at the last byte of each half, 383999 and 767999, on one
			// auto-reset event, so the thread wakes once per filled half.
			var firstHalfNotify = new BufferPositionNotify
			                           	{
			                           		Offset = _dwCapBuffer.Caps.BufferBytes/2 - 1,
			                           		EventNotifyHandle = autoResetEvent.SafeWaitHandle.DangerousGetHandle()
			                           	};
			var secondHalfNotify = new BufferPositionNotify
			                            	{
			                            		Offset = _dwCapBuffer.Caps.BufferBytes - 1,
			                            		EventNotifyHandle = autoResetEvent.SafeWaitHandle.DangerousGetHandle()
			                            	};
			notify.SetNotificationPositions(new[] {firstHalfNotify, secondHalfNotify});
			// Captured by the thread lambda; it alternates between 0 and 384000, the start of the
			// half that has just filled.
			var offset = 0;
			_dwCaptureThread = new Thread(() =>
			                              {
			                              	_dwCapBuffer.Start(true);
			                              	while (IsReady)
			                              	{
			                              		autoResetEvent.WaitOne();
			                              		var captureData = _dwCapBuffer.Read(offset, typeof (byte), LockFlag.None, _dwOutputBufferSize);
			                              		_dwDevBuffer.Write(0, captureData, LockFlag.EntireBuffer);
			                              		// Wraps to the other half: (384000 + 384000) %
			                              		// 768000 = 0.
			                              		offset = (offset + _dwOutputBufferSize)%_dwCaptureBufferSize;
			                              		// Each pass overwrites the entire output buffer and
			                              		// plays it once from the start, without looping.
			                              		_dwDevBuffer.SetCurrentPosition(0);
			                              		_dwDevBuffer.Play(0, BufferPlayFlags.Default);
			                              	}
			                              	_dwCapBuffer.Stop();
			                              });
			// Set before Start so the loop condition already holds when the thread first checks
			// it.
			IsReady = true;
			_dwCaptureThread.Start();
		}

        /// <summary>
        /// The loop rechecks IsReady only after a notification wakes it, so Join returns once that
        /// next pass ends and the capture buffer is stopped.
        /// </summary>
        public static void StopEchoService()
		{
            IsReady = false;
            if(_dwCaptureThread!=null)
                if(_dwCaptureThread.IsAlive)
                    _dwCaptureThread.Join();
		}

		private static class Native
		{
			[DllImport("user32.dll")]
			public static extern IntPtr GetDesktopWindow();
		}
    }
}
