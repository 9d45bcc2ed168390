/*
 * Plain exception type that carries only a message and adds nothing to Exception.
 */
using System;

namespace VConfigData.DXUtils
{
	public class InvalidCallException : Exception
	{
		public InvalidCallException(string msg) : base(msg) { }
	}
}
