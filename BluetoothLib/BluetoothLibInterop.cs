/*
 * Wraps Bluetooth LE GATT native calls for managed callers. BluetoothWrapper turns managed
 * characteristic and value objects into native buffers, calls the native set-value and unregister
 * functions, and frees the buffers it allocated. Plain data classes carry devices, UUIDs,
 * services, characteristics, values and callback registrations across that boundary. The
 * msclr.interop types own native memory or disposables and release them on Dispose.
 * ModuleUninitializer keeps a lock-guarded stack of handlers that it runs when the app domain
 * unloads or the process exits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Security;
using System.Reflection;
using System.Threading;

[assembly: AssemblyVersion("1.0.*")]

namespace msclr
{
	namespace interop
	{
		internal class context_node_base
		{
			public context_node_base()
			{
			}

			public static bool _Needs_Context = true;
		}

		internal class marshal_context : IDisposable
		{
			/// <summary>
			/// Only the explicit Dispose path, with disposing true, releases the entries in the
			/// clean-up list.
			/// </summary>
			protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
			{
				if (disposing)
				{
					CleanUp();
				}
			}

			public marshal_context()
			{
			}

			/// <summary>
			/// Disposes each entry that implements IDisposable, in list order, and skips any other
			/// entry; the entries are not removed from the list.
			/// </summary>
			private void CleanUp()
			{
				foreach (object item in _clean_up_list)
				{
					IDisposable disposable = item as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}

			internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}
		}

		internal class NativePointerOwner : context_node_base, IDisposable
		{
			private unsafe sbyte* _ptr;

			/// <summary>
			/// Passes _ptr to NativeMethods.Delete on every call, whatever the value of disposing.
			/// </summary>
			[HandleProcessCorruptedStateExceptions]
			protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
			{
				FreePointer();
			}

			private unsafe void FreePointer()
			{
				NativeMethods.Delete(_ptr);
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}
		}

		internal class UnmanagedStringHandle : context_node_base, IDisposable
		{
			/// <summary>
			/// Copies the string into unmanaged memory as UTF-16 and writes its address to
			/// *_to_object, so the caller's pointer stays usable only until this handle is
			/// disposed.
			/// </summary>
			public unsafe UnmanagedStringHandle(char** _to_object, string _from_object)
			{
				_ip = Marshal.StringToHGlobalUni(_from_object);
				*_to_object = (char*)_ip.ToPointer();
			}

			[HandleProcessCorruptedStateExceptions]
			protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
			{
				FreeString();
			}

			private void FreeString()
			{
				// A null source string yields IntPtr.Zero from StringToHGlobalUni, so in that case
				// nothing is freed.
				if (_ip != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(_ip);
				}
			}

			private IntPtr _ip;

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}
		}
	}
}

namespace BluetoothLib
{
	public class DeviceInfo
	{
		public string name;
		public string adress;
		public string deviceId;

		public DeviceInfo()
		{
		}
	}
}

namespace BluetoothLib
{
	public class GattUUID
	{
		public bool isShortUuid;
		public ushort shortUuid;
		public Guid longUuid;

		public GattUUID()
		{
		}
	}
}

namespace BluetoothLib
{
	public class GattService
	{
		public GattUUID serviceUuid;
		public ushort attributeHandle;

		public GattService()
		{
		}
	}
}

namespace BluetoothLib
{
	public class GattCharacteristic
	{
		public ushort ServiceHandle;
		public GattUUID CharacteristicUuid;
		public ushort AttributeHandle;
		public ushort CharacteristicValueHandle;
		public bool IsBroadcastable;
		public bool IsReadable;
		public bool IsWritable;
		public bool IsWritableWithoutResponse;
		public bool IsSignedWritable;
		public bool IsNotifiable;
		public bool IsIndicatable;
		public bool HasExtendedProperties;

		public GattCharacteristic()
		{
		}
	}
}

namespace BluetoothLib
{
	public class GattCharacteristicValue
	{
		public byte[] Data;

		public GattCharacteristicValue()
		{
		}
	}
}

namespace BluetoothLib
{
	public partial class BluetoothWrapper
	{
		public BluetoothWrapper()
		{
		}

		public unsafe void CloseBLEHandle(IntPtr hBle)
		{
			NativeMethods.CloseHandle(hBle.ToPointer());
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool SetGATTCharacteristicValue(IntPtr hBle, GattCharacteristic gattCharacteristic, GattCharacteristicValue value)
		{
			// Only characteristics flagged writable reach the native call; for any other the
			// method returns false without allocating.
			if (gattCharacteristic.IsWritable)
			{
				_BTH_LE_GATT_CHARACTERISTIC* characteristic = NativeMethods.ToNative(gattCharacteristic);
				void* handle = (void*)hBle.ToInt32();
				byte[] data = value.Data;
				int dataSize = data.Length;
				// The buffer is sized as the value header plus the data length, so Data serves as
				// the start of a variable-length byte array; for 4 bytes of data the allocation is
				// sizeof(_BTH_LE_GATT_CHARACTERISTIC_VALUE) + 4.
				_BTH_LE_GATT_CHARACTERISTIC_VALUE* nativeValue = (_BTH_LE_GATT_CHARACTERISTIC_VALUE*)NativeMethods.malloc((uint)(dataSize + sizeof(_BTH_LE_GATT_CHARACTERISTIC_VALUE)));
				nativeValue->DataSize = (uint)dataSize;
				byte* nativeData = &nativeValue->Data;
				for (int index = 0; index < data.Length; index++)
				{
					nativeData[index] = data[index];
				}

				int result = NativeMethods.BluetoothGATTSetCharacteristicValue(handle, characteristic, nativeValue, 0ul, 0u);
				// Both native buffers are freed before the result is checked, so they are released
				// on failure as well as on success.
				NativeMethods.free(nativeValue);
				NativeMethods.free(characteristic);
				// A non-negative status counts as success and any negative status as failure.
				if (result >= 0)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// The callback argument must be a CallbackEntry; any other object, or null, is ignored.
		/// The native event is unregistered before the GCHandle is freed, and freeing the handle
		/// lets its target be collected.
		/// </summary>
		public unsafe void UnregisterGATTCharacteristicValueChangedCallback(object callback)
		{
			CallbackEntry entry = callback as CallbackEntry;
			if (entry != null)
			{
				NativeMethods.BluetoothGATTUnregisterEvent(entry.hEvent.ToPointer(), 0u);
				entry.handle.Free();
			}
		}
	}
}

namespace BluetoothLib
{
	public delegate void GattCharacteristicValueChanged(ushort AttributeHandle, GattCharacteristicValue value);
}

namespace BluetoothLib
{
	/// <summary>
	/// Pairs the native event registration handle with the GCHandle that keeps the managed target
	/// alive, so both can be released together on unregistration.
	/// </summary>
	internal class CallbackEntry
	{
		public IntPtr hEvent;
		public GCHandle handle;

		public CallbackEntry()
		{
		}
	}
}

namespace std
{
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[UnsafeValueType]
	[NativeCppClass]
	internal struct basic_string
	{
		/// <summary>
		/// Zeroes the ints at byte offsets 16 and 20 of the 24-byte layout, then calls Tidy and
		/// copies from source with Assign using offset 0 and count uint.MaxValue.
		/// </summary>
		public static unsafe void Construct(basic_string* target, basic_string* source)
		{
			*(int*)((byte*)target + 16) = 0;
			*(int*)((byte*)target + 20) = 0;
			NativeMethods.Tidy(target, false, 0u);
			NativeMethods.Assign(target, source, 0u, uint.MaxValue);
		}

		public static unsafe void Destroy(basic_string* target)
		{
			NativeMethods.Tidy(target, true, 0u);
		}
	}
}

namespace CrtImplementationDetails
{
	internal class ModuleUninitializer : Stack
	{
		/// <summary>
		/// The handler is prepared before it is pushed, and the lock is released in finally only if
		/// Monitor.Enter actually took it.
		/// </summary>
		[SecuritySafeCritical]
		internal void AddHandler(EventHandler handler)
		{
			bool take_lock = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				Monitor.Enter(_lock, ref take_lock);
				RuntimeHelpers.PrepareDelegate(handler);
				Push(handler);
			}
			finally
			{
				if (take_lock)
				{
					Monitor.Exit(_lock);
				}
			}
		}

		[SecurityCritical]
		static ModuleUninitializer()
		{
			_lock = new object();
			// The lock is created first, then the single instance, whose constructor subscribes
			// its handler to DomainUnload and ProcessExit.
			_ModuleUninitializer = new ModuleUninitializer();
		}

		[SecuritySafeCritical]
		private ModuleUninitializer()
		{
			EventHandler handler = new EventHandler(SingletonDomainUnload);
			AppDomain.CurrentDomain.DomainUnload += handler;
			AppDomain.CurrentDomain.ProcessExit += handler;
		}

		[SecurityCritical]
		[PrePrepareMethod]
		private void SingletonDomainUnload(object source, EventArgs arguments)
		{
			bool take_lock = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				Monitor.Enter(_lock, ref take_lock);
				// A Stack enumerates the most recently pushed item first, so handlers run in
				// reverse order of registration; they stay on the stack after they run.
				IEnumerator enumerator = GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						((EventHandler)enumerator.Current)(source, arguments);
					}
				}
				finally
				{
					IDisposable disposable = enumerator as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}
			finally
			{
				if (take_lock)
				{
					Monitor.Exit(_lock);
				}
			}
		}

		internal static ModuleUninitializer _ModuleUninitializer;
		private static object _lock;
	}
}

namespace CrtImplementationDetails
{
	[Serializable]
	internal class OpenMPWithMultipleAppdomainsException : Exception
	{
		/// <summary>
		/// This protected constructor, together with [Serializable], lets the exception be
		/// deserialized.
		/// </summary>
		protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		public OpenMPWithMultipleAppdomainsException()
		{
		}
	}
}
