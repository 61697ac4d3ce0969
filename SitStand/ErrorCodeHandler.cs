/*
 * Reads the desk's 64-byte report: byte 32 non-zero reports an error, byte 34 is its code. Codes stay
 * active until a report without an error clears them.
 */
using System.Collections.Generic;
using System.Linq;
using SitStand.Properties;

namespace SitStand
{
    public class ErrorCodeHandler : IErrorCodeHandler
    {
        public ErrorCodeHandler(ITable table)
        {
            ActiveErrors = new Dictionary<string, string>();

            // Registers itself on the table, so callers need not keep the new instance.
            table.ErrorCodeHandler = this;
        }

        public Dictionary<string, string> ActiveErrors { get; set; }

        public string ErrorCode
        {
            get { return ActiveErrors.Keys.FirstOrDefault() ?? ""; }
        }

        public string ErrorText
        {
            get { return ActiveErrors.Values.FirstOrDefault() ?? ""; }
        }

        public bool ErrorsArePresent
        {
            get { return ActiveErrors.Count > 0; }
        }

        /// <summary>
        /// Returns true only when the active errors changed.
        /// </summary>
        public bool HandleErrorCode(byte[] dataArray)
        {
            if (dataArray[32] == 0)
            {
                if (ActiveErrors.Count == 0)
                {
                    return false;
                }

                ActiveErrors.Clear();
                return true;
            }

            string code = dataArray[34].ToString();
            if (ActiveErrors.ContainsKey(code))
            {
                return false;
            }

            ActiveErrors.Add(code, Resource.DeskError);
            return true;
        }

        public string GetErrorCodeInStringForIndex(int i)
        {
            if (i < 0 || i >= ActiveErrors.Count)
            {
                return "";
            }

            var error = ActiveErrors.ElementAt(i);
            return string.Format("E{0}: {1}", error.Key, error.Value);
        }
    }
}
