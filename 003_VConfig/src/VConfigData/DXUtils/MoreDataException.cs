/*
 * Plain exception type that carries only a message and adds nothing to Exception.
 */
using System;

namespace VConfigData.DXUtils
{
	public class MoreDataException : Exception
	{
		public MoreDataException(string msg) : base(msg) { }
	}
}
