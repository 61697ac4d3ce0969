/*
 * Turns raw error bytes from the desk into active errors, and exposes the current error code and
 * text as strings.
 */
using System;
using System.Collections.Generic;
using Exception = System.Exception;

namespace SitStand
{
	public interface IErrorCodeHandler
	{
		Dictionary<string, string> ActiveErrors { get; set; }

		string ErrorCode { get; }

		string ErrorText { get; }

		bool ErrorsArePresent { get; }

		bool HandleErrorCode(byte[] dataArray);

		string GetErrorCodeInStringForIndex(int i);
	}
}
