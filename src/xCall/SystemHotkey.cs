using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace xCall
{
	/// <summary>
	/// A system-wide hotkey, received by a hidden window of its own.
	/// </summary>
	public class SystemHotkey : NativeWindow
	{
		const int WM_HOTKEY = 0x0312;

		[DllImport("user32.dll", SetLastError = true)]
		static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);

		public event EventHandler Pressed;

		public SystemHotkey()
		{
			CreateHandle(new CreateParams());
		}

		/// <summary>
		/// key: a virtual key code; modifiers: the MOD_ flags (1 Alt, 2 Ctrl, 4 Shift, 8 Win).
		/// </summary>
		public bool RegisterHotkey(short key, int modifiers)
		{
			return RegisterHotKey(Handle, 1, modifiers, key);
		}

		protected override void WndProc(ref Message m)
		{
			if (m.Msg == WM_HOTKEY && Pressed != null)
				Pressed(this, EventArgs.Empty);
			base.WndProc(ref m);
		}
	}
}
