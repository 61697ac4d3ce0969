/*
 * Represents one connected desk, which is opened and initialized and then moved up, down, to a
 * position or stopped. It reports its height, actuator position and error state. UpdateData
 * refreshes this data and can take a status value already read. The two events let listeners
 * follow height and error changes, while property notifications and disposal come from the base
 * interfaces.
 */
using System.ComponentModel;

namespace SitStand
{
	/// <summary>
	/// Handlers receive the table itself and read its new state from it.
	/// </summary>
	public delegate void TableHeightChangedDelegate(ITable table);

	public delegate void TableErrorCodeChangedDelegate(ITable table);

	public interface ITable : INotifyPropertyChanged, System.IDisposable
	{
        event TableHeightChangedDelegate TableHeightChangedDelegate;
        event TableErrorCodeChangedDelegate TableErrorCodeChangedDelegate;

        void OpenDevice();

        void Initialize();

        void CloseDevice();

        void SendMoveUpMessage();

        void SendMoveDownMessage();

        void SendMoveStopMessage();

        void SendMoveToPositionMessage();

		void MoveUp();

		void MoveDown();

		void MoveStop();

		void MoveToPosition(int position);

		string Device { get; }

		IConnection2Lin Connection2Lin { get; }

		TableController TableController { get; set; }
		IErrorCodeHandler ErrorCodeHandler { get; set; }

		bool IsInitialized();

		void UpdateData(uint currentStatus = 0, bool useCurrentStatus = false);

		/// <summary>
		/// Offset to make absolute height value.
		/// </summary>
		double TableOffset { get; set; }

		/// <summary>
		/// Normalized to cm value.
		/// </summary>
		double TableHeight { get; }

		/// <summary>
		///     Height value.
		/// </summary>
		int ActuatorPosition { get; }

		/// <summary>
		///     Has limits been exceeded.
		/// </summary>
		bool IsPositionValid();

		/// <summary>
		///     Is current height > 60cm?
		/// </summary>
		bool IsInStandingPosition();
	}
}
