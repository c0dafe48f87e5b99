// Stand-in for the host program's COM helpers that the parts call. COM runs on Windows only:
// elsewhere the calls fail as the missing system libraries make them.
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
	public static class MarshalEx
	{
		[DllImport("ole32.dll")]
		private static extern int CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string progId, out Guid clsid);

		[DllImport("oleaut32.dll")]
		private static extern int GetActiveObject(ref Guid clsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object instance);

		/// <summary>The running instance registered for the ProgID.</summary>
		public static object GetActiveObject(string progId)
		{
			Marshal.ThrowExceptionForHR(CLSIDFromProgID(progId, out var clsid));
			Marshal.ThrowExceptionForHR(GetActiveObject(ref clsid, IntPtr.Zero, out var instance));
			return instance;
		}
	}

	public static class ReflectionDynamicWrapperExtension
	{
		/// <summary>Reads the object's properties by name through reflection.</summary>
		public static dynamic AsReflectionDynamic(object target) => new ReflectionDynamicWrapper(target);

		private sealed class ReflectionDynamicWrapper(object target) : DynamicObject
		{
			public override bool TryGetMember(GetMemberBinder binder, out object? result)
			{
				result = target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, target, null);
				return true;
			}
		}
	}
}
