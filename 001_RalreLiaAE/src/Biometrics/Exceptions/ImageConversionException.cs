using System;
using RalreLia.AE.Exceptions;

namespace RalreLia.AE.Biometrics.Exceptions
{
	/// <summary>
	/// ImageConversionException class represents error code returned by Image Conversion method 
	/// </summary>
	public class ImageConversionException : MiddlewareException
	{
		
		
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="message">Reason description.</param>
		public ImageConversionException(String message): base(message)
		{
		}
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="message">Reason description.</param>
		/// <param name="Code">Error code.</param>
		public ImageConversionException(String message, int Code): base(message)
		{
		}
	}
}
