/*
 * Schedules sit and stand prompts. ScheduleChangedEvent reports when the next message is due, and
 * ShowMessageEvent names the next activity and its length so a prompt can be shown.
 */
using System;

namespace SitStand
{
	public delegate void ScheduleChangedDelegate(DateTime timeOfNextMessage);

	public delegate void ShowMessageDelegate(ActivityCategory nextActivity, TimeSpan activityLength);

	public interface IScheduleManager
	{
        event ScheduleChangedDelegate ScheduleChangedEvent;
        event ShowMessageDelegate ShowMessageEvent;

		TimeSpan CurrentSessionElapsed { get; }

		TimeSpan CurrentSessionLength { get; }

		Boolean IsIdle();

		void SkipNextMessage();

		/// <summary>
		///     Get the message for the upcoming activity.
		/// </summary>
		/// <param name="newActivity">Upcoming activity.</param>
		string GetMessage(ActivityCategory newActivity);
    }
}
