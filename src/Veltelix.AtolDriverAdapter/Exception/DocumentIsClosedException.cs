/*
 * Defines an exception that carries only a message, which it passes unchanged to its base class.
 */
namespace Veltelix.AtolDriverAdapter.Exception
{
	using System;

	public class DocumentIsClosedException : System.Exception
	{
		public DocumentIsClosedException(string message)
			: base(message)
		{
		}
	}
}
