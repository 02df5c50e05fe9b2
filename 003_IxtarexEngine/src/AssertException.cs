using System;

namespace Ixtarex.Engine
{
	/// <summary>
	/// A case the code holds cannot happen did happen.
	/// </summary>
	public class AssertException : Exception
	{
		public AssertException(string message) : base(message)
		{
		}
	}
}
