/*
 * Logs info, warnings and errors, each tagged with the type it came from.
 */
using System;

namespace SitStand
{
	public interface ILogger
	{
        void Info(Type origin, string msg);

        void Warn(Type origin, string msg);

        void Warn(Type origin, string msg, Exception e);

		void Error(Type origin, string msg, Exception e);
	}
}
