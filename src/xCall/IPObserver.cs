namespace xCall
{
	/// <summary>
	/// Receives the messages of an IPLink; null means the link went down.
	/// </summary>
	public interface IPObserver
	{
		void OnData(string data);
	}
}
