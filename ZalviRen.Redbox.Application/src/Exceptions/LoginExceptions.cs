/*
 * Login failures share an abstract base that records a result code beside the message. The two
 * concrete kinds only forward their arguments to it, so a handler can catch the base to cover
 * both.
 */
using System;

namespace ZalviRen.Redbox.Application.Exceptions
{
	public abstract class LoginAttemptException : Exception
	{
		/// <summary>
		/// Set only by the constructors.
		/// </summary>
		public string ResultCode { get; private set; }
		
		public LoginAttemptException(string result, string message) : base(message)
		{
			ResultCode = result;
		}
		public LoginAttemptException(string result, string message, Exception innerException) : base(message, innerException)
		{
			ResultCode = result;
		}
	}

	public class MobileAuthenticationException : LoginAttemptException
	{
		public MobileAuthenticationException(string r, string m) : base(r, m) { }
		public MobileAuthenticationException(string r, string m, Exception e) : base(r, m, e) { }
	}

	public class LoginFailureException : LoginAttemptException
	{
		public LoginFailureException(string r, string m) : base(r, m) { }
		public LoginFailureException(string r, string m, Exception e) : base(r, m, e) { }
	}
}
