/*
 * Mutes and restores speaker output, through the Core Audio default render endpoint on Windows 6.0
 * and later and through LegacyAudioHelper otherwise. Mute records whether sound was already muted,
 * and UnMute only clears the mute when it was not, so a mute set by the user survives. The
 * _isMuted flag makes repeated Mute or UnMute calls do nothing until the other one is called.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using Welsanex;
using CoreAudioApi;

namespace xCall
{
    public static class Mixer
    {
        private static bool _vistaOrHigher;
        private static MMDevice _device;
        private static bool _wasMuted;
        private static bool _isMuted = false;

        static Mixer()
        {
            _device = null;
            // Only when the major version is 6 or higher is an endpoint fetched, so _device stays
            // null on older systems and every branch below checks the same flag before touching
            // it.
            _vistaOrHigher = (Environment.OSVersion.Version.Major >= 6);

            if (_vistaOrHigher && _device == null)
            {
                MMDeviceEnumerator DevEnum = new MMDeviceEnumerator();
                _device = DevEnum.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia);
            }
        }

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int mixerSetControlDetails(IntPtr hmxobj, ref MIXERCONTROLDETAILS pmxcd, uint fdwDetails);

        public struct MIXERCONTROLDETAILS
        {
            public int cbStruct;
            public int dwControlID;
            public int cChannels;
            public int item;
            public int cbDetails;
            public IntPtr paDetails;
        }

        public static bool IsMuted()
        {
            if (_vistaOrHigher)
            {
                return (_device.AudioEndpointVolume.Mute);
            }
            else
            {
                return LegacyAudioHelper.IsMuted();
            }
        }

        public static void Mute()
        {
            if (_isMuted)
                return;
                
            // Read before muting: if the user had already muted, _wasMuted is true and UnMute will
            // leave the mute on.
            _wasMuted = IsMuted();
            _isMuted = true;

            if (_vistaOrHigher)
            {
                _device.AudioEndpointVolume.Mute = true;
            }
            else
            {
                LegacyAudioHelper.Mute(true);
            }

        }

        public static void UnMute()
        {
            if (!_isMuted)
                return;
                
            // Cleared before the _wasMuted check, so the next Mute takes a fresh reading even when
            // the mute was left on.
            _isMuted = false;

            if (_wasMuted)
                return;

            if (_vistaOrHigher)
            {
                _device.AudioEndpointVolume.Mute = false;
            }
            else
            {
                LegacyAudioHelper.Mute(false);
            }
        }
    }
}
