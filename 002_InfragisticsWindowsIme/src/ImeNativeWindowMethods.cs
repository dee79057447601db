/*
 * Declares the imm32, user32 and msctf entry points the IME code calls, plus the structures those
 * calls pass. ImmGetCompositionString has four overloads on the same wide-character export, so a
 * caller can read the result into a raw pointer or a char, int or byte array. The buffer length is
 * given in bytes for every overload. The text services thread manager is reached through a COM
 * interface whose [PreserveSig] methods return HRESULTs instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace Infragistics.Windows.Ime
{
	internal static class ImeNativeWindowMethods
	{
		#region imm32

		[DllImport("imm32.dll")]
		internal static extern IntPtr ImmCreateContext();

		[DllImport("imm32.dll")]
		internal static extern bool ImmDestroyContext(IntPtr hIMC);

		[DllImport("imm32.dll")]
		internal static extern IntPtr ImmAssociateContext(IntPtr hWnd, IntPtr hIMC);

		/// <summary>
		/// A zero buffer length makes the call return the size in bytes the data needs, so a caller
		/// can size the buffer before a second call.
		/// </summary>
		[DllImport("imm32.dll", EntryPoint = "ImmGetCompositionStringW")]
		internal static extern int ImmGetCompositionString(IntPtr hIMC, int dwIndex, IntPtr lpBuf, int dwBufLen);

		/// <summary>
		/// CharSet.Unicode matches the W export. The length passed is in bytes, so it is twice the
		/// char count.
		/// </summary>
		[DllImport("imm32.dll", EntryPoint = "ImmGetCompositionStringW", CharSet = CharSet.Unicode)]
		internal static extern int ImmGetCompositionString(IntPtr hIMC, int dwIndex, [Out] char[] lpBuf, int dwBufLen);

		/// <summary>
		/// The int array form suits data returned as DWORD offsets, such as clause boundaries.
		/// </summary>
		[DllImport("imm32.dll", EntryPoint = "ImmGetCompositionStringW")]
		internal static extern int ImmGetCompositionString(IntPtr hIMC, int dwIndex, [Out] int[] lpBuf, int dwBufLen);

		/// <summary>
		/// The byte array form suits data with one byte per character, such as clause attributes.
		/// </summary>
		[DllImport("imm32.dll", EntryPoint = "ImmGetCompositionStringW")]
		internal static extern int ImmGetCompositionString(IntPtr hIMC, int dwIndex, [Out] byte[] lpBuf, int dwBufLen);

		[DllImport("imm32.dll")]
		internal static extern bool ImmNotifyIME(IntPtr hIMC, int dwAction, int dwIndex, int dwValue);

		[DllImport("imm32.dll")]
		internal static extern bool ImmSetCandidateWindow(IntPtr hIMC, ref CANDIDATEFORM lpCandidate);

		[DllImport("imm32.dll")]
		internal static extern bool ImmSetCompositionWindow(IntPtr hIMC, ref COMPOSITIONFORM lpCompForm);

		/// <summary>
		/// HandleRef keeps its owning object alive until the native call returns.
		/// </summary>
		[DllImport("imm32.dll")]
		internal static extern int ImmGetProperty(HandleRef hKL, int fdwIndex);

		[DllImport("imm32.dll", EntryPoint = "ImmIsUIMessageW")]
		internal static extern bool ImmIsUIMessage(IntPtr hWndIME, int msg, IntPtr wParam, IntPtr lParam);

		#endregion // imm32

		#region user32

		[DllImport("user32.dll")]
		internal static extern IntPtr GetKeyboardLayout(int idThread);

		#endregion // user32

		#region msctf

		[DllImport("msctf.dll")]
		internal static extern int TF_CreateThreadMgr(out ITfThreadMgr threadManager);

		/// <summary>
		/// Member order must match the native vtable, because COM calls go by slot; reordering or
		/// inserting a member would call the wrong native method.
		/// </summary>
		[ComImport, Guid("aa80e801-2021-11d2-93e0-0060b067b86e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		internal interface ITfThreadMgr
		{
			[PreserveSig]
			int Activate(out int clientId);

			[PreserveSig]
			int Deactivate();

			[PreserveSig]
			int CreateDocumentMgr(out IntPtr documentManager);

			[PreserveSig]
			int EnumDocumentMgrs(out IntPtr enumDocumentManagers);

			[PreserveSig]
			int GetFocus(out IntPtr documentManager);

			[PreserveSig]
			int SetFocus(IntPtr documentManager);
		}

		#endregion // msctf

		#region Structures

		/// <summary>
		/// Sequential layout keeps the fields in declared order, so each struct matches its native
		/// layout when passed by ref.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct POINT
		{
			public int x;
			public int y;

			public POINT(int x, int y)
			{
				this.x = x;
				this.y = y;
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct RECT
		{
			public int left;
			public int top;
			public int right;
			public int bottom;

			/// <summary>
			/// Casting to int truncates toward zero. For example, a Rect with Left 10.7 and Width 5
			/// gives left 10 and right 15, since 15.7 is truncated.
			/// </summary>
			public static RECT FromRectangle(Rect rect)
			{
				var result = new RECT();
				result.left = (int)rect.Left;
				result.top = (int)rect.Top;
				result.right = (int)rect.Right;
				result.bottom = (int)rect.Bottom;
				return result;
			}
		}

		/// <summary>
		/// dwIndex selects the candidate window, and dwStyle decides how the IME reads ptCurrentPos
		/// and rcArea.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CANDIDATEFORM
		{
			public int dwIndex;
			public int dwStyle;
			public POINT ptCurrentPos;
			public RECT rcArea;
		}

		/// <summary>
		/// Passed to ImmSetCompositionWindow; dwStyle decides whether the IME uses ptCurrentPos,
		/// rcArea or neither.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct COMPOSITIONFORM
		{
			public int dwStyle;
			public POINT ptCurrentPos;
			public RECT rcArea;
		}

		#endregion // Structures
	}
}
