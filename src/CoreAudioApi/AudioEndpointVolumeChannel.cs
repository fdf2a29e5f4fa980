/*
 * Wraps one channel of an endpoint volume interface. Each property get or set forwards the stored
 * channel index to the matching interface call and turns a failing HRESULT into an exception
 * through Marshal.ThrowExceptionForHR.
 */
using System;
using System.Runtime.InteropServices;
using CoreAudioApi.Interfaces;

namespace CoreAudioApi
{
    public class AudioEndpointVolumeChannel
    {
        private uint _Channel;
        private IAudioEndpointVolume _AudioEndpointVolume;

        /// <summary>
        /// Keeps the channel index as uint, the type the interface calls take.
        /// </summary>
        internal AudioEndpointVolumeChannel(IAudioEndpointVolume parent, int channel)
        {
            this._Channel = (uint)channel;
            this._AudioEndpointVolume = parent;
        }
		
        public float VolumeLevel
        {get{
                float level;
                Marshal.ThrowExceptionForHR( this._AudioEndpointVolume.GetChannelVolumeLevel(this._Channel, out  level));
                return level;
            }
            // The setters pass Guid.Empty as the event context.
            set { Marshal.ThrowExceptionForHR(this._AudioEndpointVolume.SetChannelVolumeLevel(this._Channel, value, Guid.Empty)); }
        }

        public float VolumeLevelScalar
        {
            get
            {
                float level;
                Marshal.ThrowExceptionForHR(this._AudioEndpointVolume.GetChannelVolumeLevelScalar(this._Channel, out  level));
                return level;
            }
            set { Marshal.ThrowExceptionForHR(this._AudioEndpointVolume.SetChannelVolumeLevelScalar(this._Channel, value, Guid.Empty)); }
        }
    }
}
