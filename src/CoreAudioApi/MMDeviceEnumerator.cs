using System.Runtime.InteropServices;
using CoreAudioApi.Interfaces;

namespace CoreAudioApi
{
	public class MMDeviceEnumerator
	{
		private IMMDeviceEnumerator _realEnumerator = new _MMDeviceEnumerator() as IMMDeviceEnumerator;

		public MMDevice GetDefaultAudioEndpoint(EDataFlow dataFlow, ERole role)
		{
			IMMDevice device;
			Marshal.ThrowExceptionForHR(_realEnumerator.GetDefaultAudioEndpoint(dataFlow, role, out device));
			return new MMDevice(device);
		}
	}
}
