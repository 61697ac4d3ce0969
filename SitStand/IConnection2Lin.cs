/*
 * Defines what a desk controller connection must offer: finding devices, opening and closing one,
 * initializing it, moving and stopping it, and reading status. It also has write-only callbacks
 * for errors and status updates. A device is opened and then initialized before any move or status
 * read. ReadStatus returns the status as one number, while errors reach the ErrorHandler delegate
 * as raw bytes when PollError runs.
 */
namespace SitStand
{
	/// <summary>
	/// Receives the raw status bytes and leaves decoding them to the handler.
	/// </summary>
	public delegate void DeviceErrorHandlerDelegate(byte[] error);

	/// <summary>
	/// Receives status already packed into one number.
	/// </summary>
	public delegate void DeviceStatusUpdateHandlerDelegate(uint status);

	/// <summary>
	/// Interface to a Calvoro controller on a desk.
	/// </summary>
	public interface IConnection2Lin
	{
		/// <summary>
		/// Find all Calvoro Devices supported by this connection.
		/// </summary>
		DeviceDesc[] FindAllCalvoroDevices();

        /// <summary>
        /// Check if this connection is supported by this instance.
        /// </summary>
        bool IsConnectionSupported { get; }

		/// <summary>
		/// Tries to open a connection to a specific device.
		/// </summary>
		/// <param name="deviceId">Device identifier.</param>
        bool OpenDevice(string deviceId);

        /// <summary>
        /// Check if the connection to the current device is open.
        /// </summary>
        bool IsDeviceOpen();

        /// <summary>
        /// Closes the current device.
        /// </summary>
        void CloseDevice();

		/// <summary>
		/// Initializes the current device.
		/// </summary>
		void Initialize();

		/// <summary>
		/// Moves the current device to a position. Values are normalized so height=127 is about 1mm.
		/// </summary>
		/// <param name="position">Target position.</param>
		void MoveToPosition(ushort position);

		/// <summary>
		/// Stops movement on the current device.
		/// </summary>
		void StopMovement();

		/// <summary>
		/// Reads the last status code.
		/// </summary>
		/// <param name="useDelay">Set to true while device is moving for smooth updates.</param>
		/// <returns>The last status code.</returns>
		uint ReadStatus(bool useDelay = false);

        /// <summary>
        /// Polls and handles any device errors.
        /// </summary>
        void PollError();

        /// <summary>
        /// Callback if the ReadStatus had to retrieve new status.
		/// </summary>
        DeviceErrorHandlerDelegate ErrorHandler
        {
            set;
        }

		DeviceStatusUpdateHandlerDelegate StatusHandler
        {
            set;
        }
    }
}
