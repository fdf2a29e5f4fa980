namespace CoreAudioApi
{
	public enum ERole
	{
		eConsole = 0,
		eMultimedia = 1,
		eCommunications = 2
	}
}
