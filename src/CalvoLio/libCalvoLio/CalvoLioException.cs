using System;

namespace CalvoLio.libCalvoLio
{
	/// <summary>
	/// A misuse of the CalvoLio object, such as a call while not logged in.
	/// </summary>
	[Serializable]
	public class CalvoLioException : System.ApplicationException
	{
		public CalvoLioException(string message) : base(message)
		{
		}
	}
}
