/*
 * Returns the time of the last user input as a nullable DateTime.
 */
using System;

namespace SitStand
{
    /// <summary>
    /// A common inteface for getting time of last user input and thereby idle check
    /// </summary>
    public interface IIdleTime
    {
        DateTime? GetLastInputInfo();
    }
}
