/*
 * Holds the user's settings: weight, activity and history modes, working day length, idle and
 * snooze minutes, daily goals, desk memory heights, the last connected device and whether the
 * terms were accepted. Properties are read and written directly, Save persists them, and
 * SettingsChangedEvent lets other parts react to changes. NotificationVisibleSeconds has only a
 * getter, so it cannot be changed through this interface.
 */
namespace SitStand
{
	/// <summary>
	/// It carries no arguments, so handlers read the values they need back from the settings.
	/// </summary>
	public delegate void SettingsChangedDelegate();

	public interface ISettingsManager
	{
		/// <summary>
		///     Event raised when settings changed.
		/// </summary>
        event SettingsChangedDelegate SettingsChangedEvent;

		/// <summary>
		///     Total users weight.
		/// </summary>
		double WeightInKg { get; set; }

		/// <summary>
		///     Activity mode.
		/// </summary>
		ActivityMode ActivityMode { get; set; }

		/// <summary>
		///     History mode.
		/// </summary>
		HistoryMode HistoryMode { get; set; }

		/// <summary>
		///     Average hours per day.
		/// </summary>
		double AverageWorkingDayHours { get; set; }

		/// <summary>
		///     User idle minutes before resetting session.
		/// </summary>
		double SnoozeMinutes { get; set; }

		/// <summary>
		///     User idle minutes before sending notification.
		/// </summary>
		double IdleMinutes { get; set; }

		/// <summary>
		///     Seconds before notification window hides itself.
		/// </summary>
		double NotificationVisibleSeconds { get; }

		/// <summary>
		///     Goal calories per day.
		/// </summary>
		int GoalCalories { get; set; }

		/// <summary>
		///     Goal minutes per day.
		/// </summary>
		int GoalTime { get; set; }

		/// <summary>
		///     Target number of standups per day.
		/// </summary>
		int StandUps { get; set; }

		/// <summary>
		///     Default height for table memory position 1.
		/// </summary>
		double TableMemoryPosition1 { get; set; }

		/// <summary>
		///     Default height for table memory position 2.
		/// </summary>
		double TableMemoryPosition2 { get; set; }

		/// <summary>
		///     Default height for table memory position 3.
		/// </summary>
		double TableMemoryPosition3 { get; set; }

		/// <summary>
		/// Gives the desk height offset as a method result; unlike the memory positions, it has no
		/// setter here.
		/// </summary>
		double GetTableOffset();

		/// <summary>
		/// The last bluetooth device connected to
		/// </summary>
		DeviceDesc BluetoothDevice { get; set; }

		/// <summary>
		/// Has the user accepted Terms at first run
		/// </summary>
		bool HasAcceptedTerms { get; set; }

		/// <summary>
		/// Checks if settings is set to good values
		/// </summary>
		bool IsConfigured();

		/// <summary>
		/// Persist settings
		/// </summary>
		void Save();
	}
}
