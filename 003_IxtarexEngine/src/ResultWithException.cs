using System;

namespace Ixtarex.Engine
{
	/// <summary>
	/// A success, or a failure with the exception that caused it; true when it succeeded.
	/// </summary>
	public struct ResultWithException
	{
		public ResultWithException(Exception exception)
		{
			Exception = exception;
		}

		public Exception Exception { get; private set; }

		public bool Succeeded { get { return Exception == null; } }

		public static implicit operator ResultWithException(Exception exception)
		{
			return new ResultWithException(exception);
		}

		/// <summary>
		/// A false result carries an exception that says so, as every failure has one.
		/// </summary>
		public static implicit operator ResultWithException(bool succeeded)
		{
			return new ResultWithException(succeeded ? null : new Exception("The operation failed."));
		}

		public static implicit operator bool(ResultWithException result)
		{
			return result.Succeeded;
		}
	}
}
