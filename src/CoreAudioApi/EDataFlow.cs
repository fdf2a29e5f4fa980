namespace CoreAudioApi
{
	public enum EDataFlow
	{
		eRender = 0,
		eCapture = 1,
		eAll = 2
	}
}
