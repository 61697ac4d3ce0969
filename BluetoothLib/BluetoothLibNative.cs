/*
 * The native half of BluetoothLib: Windows' Bluetooth LE GATT API (BluetoothApis.dll), SetupAPI and
 * kernel32, with the structs laid out as bthledef.h lays them. NativeMethods holds what
 * BluetoothLibInterop.cs calls; the rest of BluetoothWrapper is here.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BluetoothLib;

[StructLayout(LayoutKind.Explicit, Size = 20)]
internal struct _BTH_LE_UUID
{
	[FieldOffset(0)] public byte IsShortUuid;
	[FieldOffset(4)] public ushort ShortUuid;
	[FieldOffset(4)] public Guid LongUuid;
}

[StructLayout(LayoutKind.Explicit, Size = 24)]
internal struct _BTH_LE_GATT_SERVICE
{
	[FieldOffset(0)] public _BTH_LE_UUID ServiceUuid;
	[FieldOffset(20)] public ushort AttributeHandle;
}

[StructLayout(LayoutKind.Explicit, Size = 36)]
internal struct _BTH_LE_GATT_CHARACTERISTIC
{
	[FieldOffset(0)] public ushort ServiceHandle;
	[FieldOffset(4)] public _BTH_LE_UUID CharacteristicUuid;
	[FieldOffset(24)] public ushort AttributeHandle;
	[FieldOffset(26)] public ushort CharacteristicValueHandle;
	[FieldOffset(28)] public byte IsBroadcastable;
	[FieldOffset(29)] public byte IsReadable;
	[FieldOffset(30)] public byte IsWritable;
	[FieldOffset(31)] public byte IsWritableWithoutResponse;
	[FieldOffset(32)] public byte IsSignedWritable;
	[FieldOffset(33)] public byte IsNotifiable;
	[FieldOffset(34)] public byte IsIndicatable;
	[FieldOffset(35)] public byte HasExtendedProperties;
}

[StructLayout(LayoutKind.Explicit, Size = 32)]
internal struct _BTH_LE_GATT_DESCRIPTOR
{
	[FieldOffset(0)] public ushort ServiceHandle;
	[FieldOffset(2)] public ushort CharacteristicHandle;
	[FieldOffset(4)] public int DescriptorType;
	[FieldOffset(8)] public _BTH_LE_UUID DescriptorUuid;
	[FieldOffset(28)] public ushort AttributeHandle;
}

// Of the union at 24, only ClientCharacteristicConfiguration's two BOOLEANs are laid out here.
[StructLayout(LayoutKind.Explicit, Size = 80)]
internal struct _BTH_LE_GATT_DESCRIPTOR_VALUE
{
	[FieldOffset(0)] public int DescriptorType;
	[FieldOffset(4)] public _BTH_LE_UUID DescriptorUuid;
	[FieldOffset(24)] public byte IsSubscribeToNotification;
	[FieldOffset(25)] public byte IsSubscribeToIndication;
	[FieldOffset(72)] public uint DataSize;
	[FieldOffset(76)] public byte Data;
}

[StructLayout(LayoutKind.Sequential)]
internal struct _BTH_LE_GATT_CHARACTERISTIC_VALUE
{
	public uint DataSize;
	public byte Data;
}

internal static unsafe class NativeMethods
{
	internal const uint DIGCF_PRESENT = 0x2;
	internal const uint DIGCF_DEVICEINTERFACE = 0x10;
	internal const uint SPDRP_FRIENDLYNAME = 0x0C;
	internal const uint BLUETOOTH_GATT_FLAG_FORCE_READ_FROM_DEVICE = 0x4;
	internal const int ClientCharacteristicConfiguration = 2;

	[StructLayout(LayoutKind.Sequential)]
	internal struct SP_DEVICE_INTERFACE_DATA
	{
		public uint cbSize;
		public Guid InterfaceClassGuid;
		public uint Flags;
		public IntPtr Reserved;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct SP_DEVINFO_DATA
	{
		public uint cbSize;
		public Guid ClassGuid;
		public uint DevInst;
		public IntPtr Reserved;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct BLUETOOTH_GATT_VALUE_CHANGED_EVENT
	{
		public ushort ChangedAttributeHandle;
		public UIntPtr CharacteristicValueDataSize;
		public _BTH_LE_GATT_CHARACTERISTIC_VALUE* CharacteristicValue;
	}

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	internal delegate void GattEventCallback(int eventType, IntPtr eventOutParameter, IntPtr context);

	[DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
	private static extern int NativeCloseHandle(void* handle);

	[DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

	[DllImport("msvcrt.dll", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl)]
	private static extern void* NativeMalloc(UIntPtr size);

	[DllImport("msvcrt.dll", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl)]
	private static extern void NativeFree(void* memory);

	[DllImport("BluetoothApis.dll")]
	internal static extern int BluetoothGATTSetCharacteristicValue(void* device, _BTH_LE_GATT_CHARACTERISTIC* characteristic, _BTH_LE_GATT_CHARACTERISTIC_VALUE* value, ulong reliableWriteContext, uint flags);

	[DllImport("BluetoothApis.dll")]
	internal static extern int BluetoothGATTUnregisterEvent(void* eventHandle, uint flags);

	[DllImport("BluetoothApis.dll")]
	internal static extern int BluetoothGATTGetServices(IntPtr device, ushort servicesBufferCount, _BTH_LE_GATT_SERVICE* servicesBuffer, out ushort servicesBufferActual, uint flags);

	[DllImport("BluetoothApis.dll")]
	internal static extern int BluetoothGATTGetCharacteristics(IntPtr device, _BTH_LE_GATT_SERVICE* service, ushort characteristicsBufferCount, _BTH_LE_GATT_CHARACTERISTIC* characteristicsBuffer, out ushort characteristicsBufferActual, uint flags);

	[DllImport("BluetoothApis.dll")]
	internal static extern int BluetoothGATTGetCharacteristicValue(IntPtr device, _BTH_LE_GATT_CHARACTERISTIC* characteristic, uint characteristicValueDataSize, _BTH_LE_GATT_CHARACTERISTIC_VALUE* characteristicValue, out ushort characteristicValueSizeRequired, uint flags);

	[DllImport("BluetoothApis.dll")]
	internal static extern int BluetoothGATTGetDescriptors(IntPtr device, _BTH_LE_GATT_CHARACTERISTIC* characteristic, ushort descriptorsBufferCount, _BTH_LE_GATT_DESCRIPTOR* descriptorsBuffer, out ushort descriptorsBufferActual, uint flags);

	[DllImport("BluetoothApis.dll")]
	internal static extern int BluetoothGATTSetDescriptorValue(IntPtr device, _BTH_LE_GATT_DESCRIPTOR* descriptor, _BTH_LE_GATT_DESCRIPTOR_VALUE* descriptorValue, uint flags);

	[DllImport("BluetoothApis.dll")]
	internal static extern int BluetoothGATTRegisterEvent(IntPtr service, int eventType, void* eventParameterIn, GattEventCallback callback, IntPtr callbackContext, out IntPtr eventHandle, uint flags);

	[DllImport("BluetoothApis.dll", SetLastError = true)]
	internal static extern IntPtr BluetoothFindFirstRadio(ref uint findRadioParams, out IntPtr radio);

	[DllImport("BluetoothApis.dll")]
	internal static extern int BluetoothFindRadioClose(IntPtr find);

	[DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr parent, uint flags);

	[DllImport("setupapi.dll", SetLastError = true)]
	internal static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid, uint memberIndex, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

	[DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData, IntPtr detailData, uint detailDataSize, out uint requiredSize, ref SP_DEVINFO_DATA deviceInfoData);

	[DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint property, out uint propertyRegDataType, byte[] propertyBuffer, uint propertyBufferSize, out uint requiredSize);

	[DllImport("setupapi.dll", SetLastError = true)]
	internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

	public static void CloseHandle(void* handle)
	{
		NativeCloseHandle(handle);
	}

	public static void* malloc(uint size)
	{
		return NativeMalloc((UIntPtr)size);
	}

	public static void free(void* memory)
	{
		NativeFree(memory);
	}

	/// <summary>
	/// A native copy of a managed characteristic, malloc'ed; the caller frees it.
	/// </summary>
	public static _BTH_LE_GATT_CHARACTERISTIC* ToNative(GattCharacteristic c)
	{
		var native = (_BTH_LE_GATT_CHARACTERISTIC*)malloc((uint)sizeof(_BTH_LE_GATT_CHARACTERISTIC));
		*native = default(_BTH_LE_GATT_CHARACTERISTIC);
		native->ServiceHandle = c.ServiceHandle;
		native->CharacteristicUuid = ToNative(c.CharacteristicUuid);
		native->AttributeHandle = c.AttributeHandle;
		native->CharacteristicValueHandle = c.CharacteristicValueHandle;
		native->IsBroadcastable = (byte)(c.IsBroadcastable ? 1 : 0);
		native->IsReadable = (byte)(c.IsReadable ? 1 : 0);
		native->IsWritable = (byte)(c.IsWritable ? 1 : 0);
		native->IsWritableWithoutResponse = (byte)(c.IsWritableWithoutResponse ? 1 : 0);
		native->IsSignedWritable = (byte)(c.IsSignedWritable ? 1 : 0);
		native->IsNotifiable = (byte)(c.IsNotifiable ? 1 : 0);
		native->IsIndicatable = (byte)(c.IsIndicatable ? 1 : 0);
		native->HasExtendedProperties = (byte)(c.HasExtendedProperties ? 1 : 0);
		return native;
	}

	internal static GattCharacteristic FromNative(_BTH_LE_GATT_CHARACTERISTIC* native)
	{
		return new GattCharacteristic
		{
			ServiceHandle = native->ServiceHandle,
			CharacteristicUuid = FromNative(native->CharacteristicUuid),
			AttributeHandle = native->AttributeHandle,
			CharacteristicValueHandle = native->CharacteristicValueHandle,
			IsBroadcastable = native->IsBroadcastable != 0,
			IsReadable = native->IsReadable != 0,
			IsWritable = native->IsWritable != 0,
			IsWritableWithoutResponse = native->IsWritableWithoutResponse != 0,
			IsSignedWritable = native->IsSignedWritable != 0,
			IsNotifiable = native->IsNotifiable != 0,
			IsIndicatable = native->IsIndicatable != 0,
			HasExtendedProperties = native->HasExtendedProperties != 0
		};
	}

	internal static _BTH_LE_UUID ToNative(GattUUID uuid)
	{
		var native = new _BTH_LE_UUID();
		native.IsShortUuid = (byte)(uuid.isShortUuid ? 1 : 0);
		if (uuid.isShortUuid)
		{
			native.ShortUuid = uuid.shortUuid;
		}
		else
		{
			native.LongUuid = uuid.longUuid;
		}
		return native;
	}

	/// <summary>
	/// For a long UUID, shortUuid is the low 16 bits of its first field (99fa0003-... gives 0x0003).
	/// </summary>
	internal static GattUUID FromNative(_BTH_LE_UUID native)
	{
		var uuid = new GattUUID { isShortUuid = native.IsShortUuid != 0 };
		if (uuid.isShortUuid)
		{
			uuid.shortUuid = native.ShortUuid;
		}
		else
		{
			uuid.longUuid = native.LongUuid;
			uuid.shortUuid = (ushort)(BitConverter.ToUInt32(native.LongUuid.ToByteArray(), 0) & 0xFFFF);
		}
		return uuid;
	}

	/// <summary>
	/// Frees what a NativePointerOwner holds.
	/// </summary>
	public static void Delete(void* pointer)
	{
		if (pointer != null)
		{
			free(pointer);
		}
	}

	// basic_string: a 16-byte inline buffer or a heap pointer at 0, the length at 16 and the
	// capacity at 20; a capacity of 16 or more means the characters are on the heap.
	private static byte* Characters(std.basic_string* sequence)
	{
		byte* p = (byte*)sequence;
		return *(uint*)(p + 20) >= 16 ? *(byte**)p : p;
	}

	/// <summary>
	/// When built, releases a heap buffer (keeping the first newSize characters), then
	/// leaves the sequence inline with newSize characters.
	/// </summary>
	public static void Tidy(std.basic_string* sequence, bool built, uint newSize)
	{
		byte* p = (byte*)sequence;
		if (built && *(uint*)(p + 20) >= 16)
		{
			byte* heap = *(byte**)p;
			Buffer.MemoryCopy(heap, p, 16, newSize);
			free(heap);
		}
		*(uint*)(p + 20) = 15;
		*(uint*)(p + 16) = newSize;
		p[newSize] = 0;
	}

	/// <summary>
	/// The target gets count characters of the source from position on.
	/// </summary>
	public static void Assign(std.basic_string* target, std.basic_string* source, uint position, uint count)
	{
		byte* t = (byte*)target;
		uint length = Math.Min(count, *(uint*)((byte*)source + 16) - position);
		if (length > *(uint*)(t + 20))
		{
			byte* heap = (byte*)malloc(length + 1);
			Tidy(target, true, 0);
			*(byte**)t = heap;
			*(uint*)(t + 20) = length;
		}
		byte* characters = Characters(target);
		Buffer.MemoryCopy(Characters(source) + position, characters, length, length);
		characters[length] = 0;
		*(uint*)(t + 16) = length;
	}
}

namespace BluetoothLib
{
	public partial class BluetoothWrapper
	{
		private const uint GENERIC_READ = 0x80000000;
		private const uint GENERIC_WRITE = 0x40000000;
		private const uint FILE_SHARE_READ_WRITE = 0x3;
		private const uint OPEN_EXISTING = 3;
		private static readonly Guid GUID_BLUETOOTHLE_DEVICE_INTERFACE = new Guid("781aee18-7733-4ce4-add0-91f41c67b592");

		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsBluetoothAvailable()
		{
			uint findRadioParams = sizeof(uint);
			IntPtr radio;
			IntPtr find = NativeMethods.BluetoothFindFirstRadio(ref findRadioParams, out radio);
			if (find == IntPtr.Zero)
			{
				return false;
			}

			unsafe
			{
				NativeMethods.CloseHandle(radio.ToPointer());
			}
			NativeMethods.BluetoothFindRadioClose(find);
			return true;
		}

		public List<DeviceInfo> ScanBLEDevices()
		{
			var devices = new List<DeviceInfo>();
			ForEachInterface(GUID_BLUETOOTHLE_DEVICE_INTERFACE, (set, info, path) =>
			{
				// A Bluetooth LE device path reads \\?\bthle#dev_<address>#...
				int start = path.IndexOf("dev_", StringComparison.OrdinalIgnoreCase);
				int end = start < 0 ? -1 : path.IndexOf('#', start);
				devices.Add(new DeviceInfo
				{
					name = FriendlyName(set, info),
					adress = end < 0 ? path : path.Substring(start + 4, end - start - 4),
					deviceId = path
				});
				return false;
			});
			return devices;
		}

		public IntPtr GetBLEHandle(string deviceId, Guid serviceId)
		{
			IntPtr handle = IntPtr.Zero;
			ForEachInterface(serviceId, (set, info, path) =>
			{
				if (path.IndexOf(deviceId, StringComparison.OrdinalIgnoreCase) < 0)
				{
					return false;
				}

				handle = NativeMethods.CreateFile(path, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
				if (handle == new IntPtr(-1))
				{
					handle = IntPtr.Zero;
				}
				return handle != IntPtr.Zero;
			});
			return handle;
		}

		public unsafe List<GattService> GetGATTServices(IntPtr hBle, out short count)
		{
			ushort actual;
			count = 0;
			NativeMethods.BluetoothGATTGetServices(hBle, 0, null, out actual, 0);
			if (actual == 0)
			{
				return null;
			}

			var buffer = new _BTH_LE_GATT_SERVICE[actual];
			fixed (_BTH_LE_GATT_SERVICE* services = buffer)
			{
				if (NativeMethods.BluetoothGATTGetServices(hBle, actual, services, out actual, 0) < 0)
				{
					return null;
				}
			}

			var list = new List<GattService>();
			for (int i = 0; i < actual; i++)
			{
				list.Add(new GattService { serviceUuid = NativeMethods.FromNative(buffer[i].ServiceUuid), attributeHandle = buffer[i].AttributeHandle });
			}
			count = (short)list.Count;
			return list;
		}

		public unsafe List<GattCharacteristic> GetGATTCharacteristics(IntPtr hBle, GattService service, out short count)
		{
			var list = new List<GattCharacteristic>();
			var nativeService = new _BTH_LE_GATT_SERVICE { ServiceUuid = NativeMethods.ToNative(service.serviceUuid), AttributeHandle = service.attributeHandle };
			ushort actual;
			count = 0;
			NativeMethods.BluetoothGATTGetCharacteristics(hBle, &nativeService, 0, null, out actual, 0);
			if (actual == 0)
			{
				return list;
			}

			var buffer = new _BTH_LE_GATT_CHARACTERISTIC[actual];
			fixed (_BTH_LE_GATT_CHARACTERISTIC* characteristics = buffer)
			{
				if (NativeMethods.BluetoothGATTGetCharacteristics(hBle, &nativeService, actual, characteristics, out actual, 0) < 0)
				{
					return list;
				}

				for (int i = 0; i < actual; i++)
				{
					list.Add(NativeMethods.FromNative(characteristics + i));
				}
			}
			count = (short)list.Count;
			return list;
		}

		public unsafe GattCharacteristicValue GetGATTCharacteristicValue(IntPtr hBle, GattCharacteristic gattCharacteristic)
		{
			_BTH_LE_GATT_CHARACTERISTIC* characteristic = NativeMethods.ToNative(gattCharacteristic);
			try
			{
				ushort required;
				NativeMethods.BluetoothGATTGetCharacteristicValue(hBle, characteristic, 0, null, out required, NativeMethods.BLUETOOTH_GATT_FLAG_FORCE_READ_FROM_DEVICE);
				if (required == 0)
				{
					return null;
				}

				var value = (_BTH_LE_GATT_CHARACTERISTIC_VALUE*)NativeMethods.malloc(required);
				try
				{
					if (NativeMethods.BluetoothGATTGetCharacteristicValue(hBle, characteristic, required, value, out required, NativeMethods.BLUETOOTH_GATT_FLAG_FORCE_READ_FROM_DEVICE) < 0)
					{
						return null;
					}
					return new GattCharacteristicValue { Data = Copy(value) };
				}
				finally
				{
					NativeMethods.free(value);
				}
			}
			finally
			{
				NativeMethods.free(characteristic);
			}
		}

		public unsafe object RegisterGATTCharacteristicValueChangedCallback(IntPtr hBle, GattCharacteristic gattCharacteristic, GattCharacteristicValueChanged callback)
		{
			_BTH_LE_GATT_CHARACTERISTIC* characteristic = NativeMethods.ToNative(gattCharacteristic);

			// Windows sends value-changed events only once the characteristic's Client Characteristic
			// Configuration descriptor subscribes to notifications (or, failing those, indications).
			ushort descriptorCount;
			NativeMethods.BluetoothGATTGetDescriptors(hBle, characteristic, 0, null, out descriptorCount, 0);
			var descriptors = new _BTH_LE_GATT_DESCRIPTOR[descriptorCount];
			fixed (_BTH_LE_GATT_DESCRIPTOR* descriptor = descriptors)
			{
				if (descriptorCount > 0 && NativeMethods.BluetoothGATTGetDescriptors(hBle, characteristic, descriptorCount, descriptor, out descriptorCount, 0) >= 0)
				{
					for (int i = 0; i < descriptorCount; i++)
					{
						if (descriptor[i].DescriptorType == NativeMethods.ClientCharacteristicConfiguration)
						{
							var subscription = new _BTH_LE_GATT_DESCRIPTOR_VALUE { DescriptorType = NativeMethods.ClientCharacteristicConfiguration };
							subscription.IsSubscribeToNotification = (byte)(gattCharacteristic.IsNotifiable ? 1 : 0);
							subscription.IsSubscribeToIndication = (byte)(!gattCharacteristic.IsNotifiable && gattCharacteristic.IsIndicatable ? 1 : 0);
							NativeMethods.BluetoothGATTSetDescriptorValue(hBle, descriptor + i, &subscription, 0);
						}
					}
				}
			}

			// BLUETOOTH_GATT_VALUE_CHANGED_EVENT_REGISTRATION: a USHORT count, then the characteristics from offset 4.
			byte* registration = (byte*)NativeMethods.malloc((uint)(4 + sizeof(_BTH_LE_GATT_CHARACTERISTIC)));
			*(ushort*)registration = 1;
			*(_BTH_LE_GATT_CHARACTERISTIC*)(registration + 4) = *characteristic;
			NativeMethods.free(characteristic);

			NativeMethods.GattEventCallback nativeCallback = (eventType, eventOut, context) =>
			{
				var changed = (NativeMethods.BLUETOOTH_GATT_VALUE_CHANGED_EVENT*)eventOut;
				var value = new GattCharacteristicValue { Data = changed->CharacteristicValue == null ? null : Copy(changed->CharacteristicValue) };
				callback(changed->ChangedAttributeHandle, value);
			};

			IntPtr eventHandle;
			int result = NativeMethods.BluetoothGATTRegisterEvent(hBle, 0, registration, nativeCallback, IntPtr.Zero, out eventHandle, 0);
			NativeMethods.free(registration);
			if (result < 0)
			{
				return null;
			}

			return new CallbackEntry { hEvent = eventHandle, handle = GCHandle.Alloc(nativeCallback) };
		}

		private static unsafe byte[] Copy(_BTH_LE_GATT_CHARACTERISTIC_VALUE* value)
		{
			var data = new byte[value->DataSize];
			Marshal.Copy((IntPtr)(&value->Data), data, 0, data.Length);
			return data;
		}

		private static string FriendlyName(IntPtr set, NativeMethods.SP_DEVINFO_DATA info)
		{
			uint type, required;
			var buffer = new byte[512];
			if (!NativeMethods.SetupDiGetDeviceRegistryProperty(set, ref info, NativeMethods.SPDRP_FRIENDLYNAME, out type, buffer, (uint)buffer.Length, out required))
			{
				return string.Empty;
			}
			return System.Text.Encoding.Unicode.GetString(buffer, 0, (int)required).TrimEnd('\0');
		}

		/// <summary>
		/// Walks the present interfaces of a class, handing each one's device info and path to visit
		/// until it returns true.
		/// </summary>
		private static void ForEachInterface(Guid interfaceClass, Func<IntPtr, NativeMethods.SP_DEVINFO_DATA, string, bool> visit)
		{
			IntPtr set = NativeMethods.SetupDiGetClassDevs(ref interfaceClass, null, IntPtr.Zero, NativeMethods.DIGCF_PRESENT | NativeMethods.DIGCF_DEVICEINTERFACE);
			if (set == IntPtr.Zero || set == new IntPtr(-1))
			{
				return;
			}

			try
			{
				var interfaceData = new NativeMethods.SP_DEVICE_INTERFACE_DATA();
				interfaceData.cbSize = (uint)Marshal.SizeOf(interfaceData);
				for (uint index = 0; NativeMethods.SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref interfaceClass, index, ref interfaceData); index++)
				{
					var info = new NativeMethods.SP_DEVINFO_DATA();
					info.cbSize = (uint)Marshal.SizeOf(info);
					uint required;
					NativeMethods.SetupDiGetDeviceInterfaceDetail(set, ref interfaceData, IntPtr.Zero, 0, out required, ref info);
					IntPtr detail = Marshal.AllocHGlobal((int)required);
					try
					{
						// SP_DEVICE_INTERFACE_DETAIL_DATA_W: cbSize, then the path from offset 4.
						Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
						if (NativeMethods.SetupDiGetDeviceInterfaceDetail(set, ref interfaceData, detail, required, out required, ref info)
							&& visit(set, info, Marshal.PtrToStringUni(detail + 4)))
						{
							return;
						}
					}
					finally
					{
						Marshal.FreeHGlobal(detail);
					}
				}
			}
			finally
			{
				NativeMethods.SetupDiDestroyDeviceInfoList(set);
			}
		}
	}
}
