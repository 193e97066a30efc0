/*
 * Splits a command-line string into arguments through CommandLineToArgvW, copies each native
 * UTF-16 string into a managed array, and frees the native block with LocalFree.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;

namespace Interop
{
	[SuppressUnmanagedCodeSecurity]
	internal static class NativeCommandLine
	{
		public delegate IntPtr WindowMessageHandler(WindowMessages.WindowMessage uMsg, IntPtr wParam,
			IntPtr lParam, out bool handled);

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string[] ParseCommandLine(string commandLine)
		{
			var argv = IntPtr.Zero;
			try
			{
				int argCount = 0;
				// A zero pointer means the split failed, and that is reported as a Win32Exception.
				argv = CommandLineToArgv(commandLine, out argCount);
				if (argv == IntPtr.Zero)
				{
					throw new Win32Exception();
				}

				var args = new string[argCount];
				for (int i = 0; i < argCount; i++)
				{
					// Pointer i sits at offset i times the pointer size, for example 16 bytes for
					// i = 2 in a 64-bit process.
					IntPtr ptr = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
					args[i] = Marshal.PtrToStringUni(ptr);
				}

				return args;
			}
			finally
			{
				// This runs whether the copying finished or threw, so the native block is released
				// either way.
				LocalFree(argv);
			}
		}


		[DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
		private static extern IntPtr CommandLineToArgv([MarshalAs(UnmanagedType.LPWStr)] string commandLine, out int argCount);

		[DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
		private static extern IntPtr LocalFree(IntPtr memory);
	}
}
