/*
 * Defines the database error types: DatabaseException carries a message and an optional inner
 * exception, and both subtypes derive from it, so catching DatabaseException also catches them.
 */
using System;

namespace SitStand
{
	public class DatabaseException : Exception
	{
		public DatabaseException(string msg) : base(msg)
		{
		}

		public DatabaseException(string msg, Exception inner) : base(msg, inner)
		{
		}
	}

	public class UnknownTableException : DatabaseException
	{
		public UnknownTableException(string msg) : base(msg)
		{
		}

		public UnknownTableException(string msg, Exception inner) : base(msg, inner)
		{
		}
	}

	public class ModelVersionException : DatabaseException
	{
		public ModelVersionException(string msg) : base(msg)
		{
		}
	}
}
