/*
 * Tracks the connected desks, raises events when one is connected or removed, and exposes both
 * connections, Ble2Lin and Usb2Lin.
 */
using System.Collections.Generic;

namespace SitStand
{
	public delegate void TableConnectedDelegate(ITable table);

	public delegate void TableRemovedDelegate(ITable table);

	public interface ITableManager
	{
        event TableConnectedDelegate TableConnected;
        event TableRemovedDelegate TableRemoved;

        IReadOnlyList<ITable> GetTables();

		/// <summary>
		/// Check if tables are present - i.e. if operational.
		/// </summary>
		bool AnyTables();

		IConnection2Lin Ble2Lin { get; }
		IConnection2Lin Usb2Lin { get; }
	}
}
