/*
 * Sealed exception that carries only a message, with no inner exception.
 */
using System;

namespace Dialogs;

internal sealed class ViewerException : Exception
{
	public ViewerException(string message)
		: base(message)
	{
	}
}
