/*
 * Keeps the user's settings in one in-memory Settings object, loaded from an XML file under the
 * application-data folder when the manager is built, or filled with defaults when that file is
 * missing or unreadable. Most properties read or write that object under one lock, and changes
 * stay in memory until Save serializes the whole object back to disk. A successful Save marks the
 * manager as configured and raises SettingsChangedEvent. SetTableOffset also writes the offset it
 * computes into the first table reported by the table manager.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace SitStand
{
	public class SettingsManager : ISettingsManager
	{
		/// <summary>
		/// Weight that Init gives to fresh settings; the field is public and writable, so a change
		/// made before construction alters the default used.
		/// </summary>
		public static double DefaultWeightInKg = 80;

		/// <summary>
		/// Plain data object that XmlSerializer reads and writes as a whole; an element missing
		/// from the file keeps the type default (0, false or null), not the value Init would set.
		/// </summary>
		public class Settings
		{
			/// <summary>
			/// How long to snooze a holer in minutes
			/// </summary>
			public double SnoozeMinutes { get; set; }

			/// <summary>
			/// How long to wait for activity before sending a holer in minutes
			/// </summary>
			public double IdleMinutes { get; set; }

			/// <summary>
			/// Seconds for notification to be visible
			/// </summary>
			public double NotificationVisibleSeconds { get; set; }


         /// <summary>
         ///  Average working day in hours
         /// </summary>
			public double AverageWorkingDayHours { get; set; }


			/// <summary>
			/// Weight in kg
			/// </summary>
			public double Weight { get; set; }

			/// <summary>
			/// Stand ups per day
			/// </summary>
			public int StandUps { get; set; }

			/// <summary>
			/// Offset from current table position
			/// </summary>
			public double TableHeightOffset { get; set; }

			/// <summary>
			/// The mode we are in
			/// </summary>
			public ActivityMode ActivityMode { get; set; }

			/// <summary>
			/// Mode used in history dialog
			/// </summary>
			public HistoryMode HistoryMode { get; set; }

         /// <summary>
         /// Goal calories in the day mode.
         /// </summary>
         public int GoalCalories { get; set; }

         /// <summary>
         /// Goal time in the day mode.
         /// </summary>
         public int GoalTime { get; set; }

			#region Bluetooth 

			public DeviceDesc BluetoothDevice { get; set; }
			#endregion

			public bool HasAcceptedTerms { get; set; }

			public double TableMemoryPosition1 { get; set; }
			public double TableMemoryPosition2 { get; set; }
			public double TableMemoryPosition3 { get; set; }



      }

		private SettingsChangedDelegate _onSettingsChangedDelegate;
		public event SettingsChangedDelegate SettingsChangedEvent
		{
			add { _onSettingsChangedDelegate += value; }
			remove { _onSettingsChangedDelegate -= value; }
		}

		/// <summary>
		/// Fixed at type initialization as the ApplicationData folder, then AppName, then
		/// settings.xml; Save first writes a sibling file with a .new suffix.
		/// </summary>
		private static readonly string _settingsFile =
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
			Path.DirectorySeparatorChar + ApplicationManager.AppName + Path.DirectorySeparatorChar +
			"settings.xml";

		/// <summary>
		/// The file path to the settings
		/// </summary>
		public static string SettingsFile
		{
			get { return _settingsFile; }
		}

		/// <summary>
		/// Guards _settings and _isConfigured; every accessor except NotificationVisibleSeconds
		/// takes it.
		/// </summary>
		private readonly object _lockObject = new object();
		private readonly ILogger _logger;

		private Settings _settings;
		/// <summary>
		/// Becomes true only after a file is read successfully or Save completes, and stays false
		/// while the defaults from Init are in use.
		/// </summary>
		private bool _isConfigured = false;

		/// <summary>
		/// A null logger is rejected because both load and save failures are reported through it.
		/// </summary>
		public SettingsManager(ILogger logger)
		{
			if (logger == null)
			{
				throw new ArgumentNullException("logger");
			}
			_logger = logger;
			// A missing file yields defaults silently, while an unreadable or malformed one yields
			// defaults plus a warning; neither case marks the manager configured.
			if (File.Exists(_settingsFile))
			{
				try
				{
					using (var fs = new FileStream(_settingsFile, FileMode.Open))
					{
						var ser = new XmlSerializer(typeof (Settings));
						_settings = (Settings) ser.Deserialize(fs);
						fs.Close();
						_isConfigured = true;
					}
				}
				catch (Exception e)
				{
					Init();
					_logger.Warn(typeof (SettingsManager), "Exception while loading settings", e);
				}
			}
			else
			{
				Init();
			}
		}

		/// <summary>
		/// Defaults for a run with no settings file; the table offset and all three memory
		/// positions start at -1, and NotificationVisibleSeconds starts at 60, the same value its
		/// getter substitutes for 0.
		/// </summary>
		private void Init()
		{
			_settings = new Settings();
			_settings.HistoryMode = HistoryMode.Week;
			_settings.AverageWorkingDayHours = 8;
			_settings.GoalCalories = 150;
			_settings.GoalTime = 20;
			_settings.IdleMinutes = 5;
			_settings.SnoozeMinutes = 10;
			_settings.Weight = DefaultWeightInKg;
			_settings.StandUps = 1;
			_settings.TableHeightOffset = -1;
			_settings.TableMemoryPosition1 = -1;
			_settings.TableMemoryPosition2 = -1;
			_settings.TableMemoryPosition3 = -1;
			_settings.NotificationVisibleSeconds = 60;
			_settings.ActivityMode = ActivityMode.None;
			_settings.BluetoothDevice = null;
			_settings.HasAcceptedTerms = false;
		}

		/// <summary>
		/// Lets callers tell settings that were loaded or saved apart from defaults set by Init.
		/// </summary>
		public bool IsConfigured()
		{
			lock (_lockObject)
			{
				return _isConfigured;
			}
		}

	    public double TableMemoryPosition1
	    {
		    get
		    {
				lock (_lockObject)
				{
					return _settings.TableMemoryPosition1;
				}
			}
		    set
		    {
				lock (_lockObject)
				{
					_settings.TableMemoryPosition1 = value;
				}
			}
		}
		public double TableMemoryPosition2
	    {
		    get
		    {
				lock (_lockObject)
				{
					return _settings.TableMemoryPosition2;
				}
			}
		    set
		    {
				lock (_lockObject)
				{
					_settings.TableMemoryPosition2 = value;
				}
			}
		}
		public double TableMemoryPosition3
	    {
		    get
		    {
				lock (_lockObject)
				{
					return _settings.TableMemoryPosition3;
				}
			}
		    set
		    {
				lock (_lockObject)
				{
					_settings.TableMemoryPosition3 = value;
				}
			}
		}
		

		public ActivityMode ActivityMode
		{
			get
			{
				lock (_lockObject)
				{
					return _settings.ActivityMode;
				}
			}
			set
			{
				lock (_lockObject)
				{
					_settings.ActivityMode = value;
				}
			}
		}

		public HistoryMode HistoryMode
		{
			get
			{
				lock (_lockObject)
				{
					return _settings.HistoryMode;
				}
			}
			set
			{
				lock (_lockObject)
				{
					_settings.HistoryMode = value;
				}
			}
		}

		public double WeightInKg
		{
			get
			{
				lock (_lockObject)
				{
					return _settings.Weight;
				}
			}
			set
			{
				lock (_lockObject)
				{
					_settings.Weight = value;
				}
			}
		}

		public int StandUps
		{
			get
			{
				lock (_lockObject)
				{
					return _settings.StandUps;
				}
			}
			set
			{
				lock (_lockObject)
				{
					_settings.StandUps = value;
				}
			}
		}

		public double GetTableOffset()
		{
			lock (_lockObject)
			{
				return _settings.TableHeightOffset;
			}
		}

		public DeviceDesc BluetoothDevice
		{
			get
			{
				lock (_lockObject)
				{
					return _settings.BluetoothDevice;
				}
			}
			set
			{
				lock (_lockObject)
				{
					_settings.BluetoothDevice = value;
				}
			}
		}

		public bool HasAcceptedTerms
		{
			get
			{
				lock (_lockObject)
				{
					return _settings.HasAcceptedTerms;
				}
			}
			set
			{
				lock (_lockObject)
				{
					_settings.HasAcceptedTerms = value;
				}
			}
		}

		/// <summary>
		/// Stores the offset exactly as given, without looking up tables or changing any table's
		/// own offset, unlike SetTableOffset.
		/// </summary>
		public void setTableOffsetDefault(double offset)
		{
			lock (_lockObject)
			{
				_settings.TableHeightOffset = offset;
			}
		}

		/// <summary>
		/// Turns a measured table height into an offset from the first table's actuator: a height
		/// of 100 with ActuatorPosition 70 stores 30 and also writes 30 to that table's
		/// TableOffset. With no tables, the height itself is stored.
		/// </summary>
		public void SetTableOffset(double tableHeight)
		{
			lock (_lockObject)
			{
				if (ApplicationManager.Instance.TableManager.GetTables().Any())
				{
					_settings.TableHeightOffset = tableHeight -
					                              ApplicationManager.Instance.TableManager.GetTables().First()
					                                                .ActuatorPosition;
					ApplicationManager.Instance.TableManager.GetTables().First().TableOffset =
						_settings.TableHeightOffset;
				}
				else
				{
					_settings.TableHeightOffset = tableHeight;
				}
			}
		}

		public double AverageWorkingDayHours
		{
			get
			{
				lock (_lockObject)
				{
					return _settings.AverageWorkingDayHours;
				}
			}
			set
			{
				lock (_lockObject)
				{
					_settings.AverageWorkingDayHours = value;
				}
			}
		}

		public double SnoozeMinutes
		{
			get
			{
				lock (_lockObject)
				{
					return _settings.SnoozeMinutes;
				}
			}
			set
			{
				lock (_lockObject)
				{
					_settings.SnoozeMinutes = value;
				}
			}
		}

		public double IdleMinutes
		{
			get
			{
				lock (_lockObject)
				{
					return _settings.IdleMinutes;
				}
			}
			set
			{
				lock (_lockObject)
				{
					_settings.IdleMinutes = value;
				}
			}
		}

		/// <summary>
		/// Reads without the lock; a stored 0, which deserializing a file that lacks this element
		/// produces, is replaced by 60 in memory, so the next Save writes 60.
		/// </summary>
		public double NotificationVisibleSeconds
		{
			get
			{
				if (_settings.NotificationVisibleSeconds == 0)
				{
					_settings.NotificationVisibleSeconds = 60;
				}
				return _settings.NotificationVisibleSeconds;
			}
		}

		public int GoalCalories
		{
			get
			{
				lock (_lockObject)
				{
					return _settings.GoalCalories;
				}
			}

			set
			{
				lock (_lockObject)
				{
					// Zero is accepted; a negative value throws before anything is stored, so the
					// old goal remains.
					if (value < 0)
					{
						throw new ArgumentException("Value should be 0 or greater");
					}
					_settings.GoalCalories = value;
				}
			}
		}

		public int GoalTime
		{
			get
			{
				lock (_lockObject)
				{
					return _settings.GoalTime;
				}
			}

			set
			{
				lock (_lockObject)
				{
					// The range is inclusive: 0 and 60 are stored, while -1 or 61 throws and keeps
					// the old value.
					if (value < 0 || value > 60)
					{
						throw new ArgumentException("Value should be between 0 and 60");
					}
					_settings.GoalTime = value;
				}
			}
		}

		/// <summary>
		/// Persists the whole in-memory object; a failure while writing, deleting or moving is
		/// logged and swallowed, which leaves _isConfigured unchanged and raises no event.
		/// </summary>
		public void Save()
		{
			lock (_lockObject)
			{
				try
				{
					// Written beside the settings first, so a failed write leaves the saved settings as they were.
					var newSettingsFile = _settingsFile + ".new";
					using (var fs = new FileStream(newSettingsFile, FileMode.Create))
					{
						var ser = new XmlSerializer(typeof (Settings));
						ser.Serialize(fs, _settings);
						fs.Close();
					}
					// File.Move throws when the destination already exists, so the old file is
					// removed before the new one takes its name.
					if (File.Exists(_settingsFile))
					{
						File.Delete(_settingsFile);
					}
					File.Move(newSettingsFile, _settingsFile);
					_isConfigured = true;
					// Handlers run on the saving thread while the lock is still held; they can
					// read settings because the lock is re-entrant for that thread.
					OnSettingsChangedEvent();
				}
				catch (Exception e)
				{
					_logger.Warn(typeof (SettingsManager), "Exception while saving settings", e);
				}
			}
		}

		/// <summary>
		/// Raises the event only when at least one handler is subscribed.
		/// </summary>
		private void OnSettingsChangedEvent()
		{
			if (_onSettingsChangedDelegate != null)
			{
				_onSettingsChangedDelegate();
			}
		}
	}
}
