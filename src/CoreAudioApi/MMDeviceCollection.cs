/*
 * Wraps a COM device collection: Count and the indexer forward to GetCount and Item, turn failed
 * HRESULTs into exceptions, and wrap each device in an MMDevice.
 */
using CoreAudioApi.Interfaces;
using System.Runtime.InteropServices;

namespace CoreAudioApi
{
    public class MMDeviceCollection
	{
		private IMMDeviceCollection _MMDeviceCollection;

        public int Count
		{ 
			get
			{
				uint result = default(uint);
				Marshal.ThrowExceptionForHR(_MMDeviceCollection.GetCount(out result));
				return (int)result;
			}
		}
		
		public MMDevice this[int index]
		{
			get
			{
				IMMDevice result;
				// A failed HRESULT throws, as in Count.
				Marshal.ThrowExceptionForHR(_MMDeviceCollection.Item((uint)index, out result));
				// Each read builds a new wrapper, so two reads of one index give two distinct
				// objects.
				return new MMDevice(result);
			}
		}
		
		internal MMDeviceCollection (IMMDeviceCollection parent)
		{
			_MMDeviceCollection = parent;
		}
    }
}
