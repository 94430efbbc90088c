/*
 * Exception carrying only a message; IImage.Save throws it.
 */
using System;

namespace SharpStitch
{
	public sealed class SharpStitchException : System.Exception
	{
		public SharpStitchException(string message) : base(message) {}
	}
}
