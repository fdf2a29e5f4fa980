/*
 * Wraps a COM IAudioSessionManager2 and, while constructing, fetches its session enumerator once
 * into a SessionCollection, which Sessions then returns.
 */
using CoreAudioApi.Interfaces;
using System.Runtime.InteropServices;

namespace CoreAudioApi
{
    public class AudioSessionManager
    {
        private IAudioSessionManager2 _AudioSessionManager;
        private SessionCollection _Sessions;

        internal AudioSessionManager(IAudioSessionManager2 realAudioSessionManager)
        {
            _AudioSessionManager = realAudioSessionManager;

            IAudioSessionEnumerator sessionEnumerator;

            // ThrowExceptionForHR turns a failing HRESULT into an exception, so construction fails
            // rather than leaving _Sessions unset.
            Marshal.ThrowExceptionForHR(_AudioSessionManager.GetSessionEnumerator(out sessionEnumerator));
            _Sessions = new SessionCollection(sessionEnumerator); 

        }

        public SessionCollection Sessions
        {
            get
            {
                return _Sessions;
            }
        }
    }
}
