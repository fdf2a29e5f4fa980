using System;
using System.Collections.Generic;

namespace xCall
{
	/// <summary>
	/// Event data as named values, e.g. "btn" for the queue slot the main bar's button stands for.
	/// </summary>
	public class DictionaryEventArgs : EventArgs
	{
		Dictionary<string, string> _values = new Dictionary<string, string>();

		public DictionaryEventArgs(string key, string value)
		{
			_values[key] = value;
		}

		/// <summary>
		/// The value, or null when the key is not set.
		/// </summary>
		public string GetValue(string key)
		{
			_values.TryGetValue(key, out string value);
			return value;
		}
	}
}
