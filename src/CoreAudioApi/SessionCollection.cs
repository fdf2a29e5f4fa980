using CoreAudioApi.Interfaces;

namespace CoreAudioApi
{
	public class SessionCollection
	{
		private IAudioSessionEnumerator _AudioSessionEnumerator;

		internal SessionCollection(IAudioSessionEnumerator realEnumerator)
		{
			_AudioSessionEnumerator = realEnumerator;
		}
	}
}
