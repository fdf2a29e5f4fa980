using System;
using System.Runtime.InteropServices;
using CoreAudioApi.Interfaces;

namespace CoreAudioApi
{
	public class AudioEndpointVolume
	{
		private IAudioEndpointVolume _AudioEndpointVolume;

		internal AudioEndpointVolume(IAudioEndpointVolume realEndpointVolume)
		{
			_AudioEndpointVolume = realEndpointVolume;
		}

		public bool Mute
		{
			get
			{
				bool result;
				Marshal.ThrowExceptionForHR(_AudioEndpointVolume.GetMute(out result));
				return result;
			}
			set { Marshal.ThrowExceptionForHR(_AudioEndpointVolume.SetMute(value, Guid.Empty)); }
		}
	}
}
