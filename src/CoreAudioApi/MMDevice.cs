using System;
using System.Runtime.InteropServices;
using CoreAudioApi.Interfaces;

namespace CoreAudioApi
{
	public class MMDevice
	{
		private const uint CLSCTX_ALL = 0x17;
		private static Guid IID_IAudioEndpointVolume = typeof(IAudioEndpointVolume).GUID;
		private IMMDevice _RealDevice;
		private AudioEndpointVolume _AudioEndpointVolume;

		internal MMDevice(IMMDevice realDevice)
		{
			_RealDevice = realDevice;
		}

		// Activated on first use and kept.
		public AudioEndpointVolume AudioEndpointVolume
		{
			get
			{
				if (_AudioEndpointVolume == null)
				{
					object result;
					Marshal.ThrowExceptionForHR(_RealDevice.Activate(ref IID_IAudioEndpointVolume, CLSCTX_ALL, IntPtr.Zero, out result));
					_AudioEndpointVolume = new AudioEndpointVolume(result as IAudioEndpointVolume);
				}
				return _AudioEndpointVolume;
			}
		}
	}
}
