/*
 * Signals device data that failed validation, with or without an inner exception as the cause.
 */
using System;

namespace ZalviRen.Redbox.Application.Exceptions
{
	public class InvalidDeviceDataException : Exception
	{
		public InvalidDeviceDataException(string message) : base(message) { }
		public InvalidDeviceDataException(string message, Exception ex) : base(message, ex) { }
	}
}
