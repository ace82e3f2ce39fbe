/*
 * Shows an item's full name as a tooltip when the name is wider than the list box. Each mouse
 * press or move finds the item under the cursor, measures its name in pixels with GDI on the
 * control's device context, and then sets or clears the single tooltip.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Underlay
{
	internal class ToolTipListBox : System.Windows.Forms.ListBox
	{
		[StructLayout(LayoutKind.Sequential)]
		public struct SIZE
		{
			public int cx;
			public int cy;
		}

		[DllImport("gdi32.dll")]
		public static extern int GetTextExtentPoint32(IntPtr hdc, string str, int len, ref SIZE size);
		[DllImport("user32.dll")]
		public static extern IntPtr GetDC(IntPtr hWnd);
		[DllImport("user32.dll")]
		public static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);
		
		private System.Windows.Forms.ToolTip tp = new System.Windows.Forms.ToolTip();
		
		public ToolTipListBox()
		{
			// Zero delays make the tooltip appear at once, and an AutoPopDelay of 10000 ms hides
			// it after 10 seconds.
			tp.InitialDelay = 0;
			tp.ReshowDelay = 0;
			tp.AutoPopDelay = 10000;
			tp.Active = true;
			
		}

		private void DoToolTip(System.Windows.Forms.MouseEventArgs e)
		{
			int index = IndexFromPoint(e.X, e.Y);
		
			if(index != -1)
			{
				// Every item must be an UnderlayItem, or this cast throws.
				string displayableString = ((UnderlayItem)Items[index]).Name;
						
				// GetDC and ReleaseDC must pair, so the device context is released right after
				// measuring.
				IntPtr hDC = GetDC(this.Handle);
				SIZE size = new SIZE();
				GetTextExtentPoint32(hDC, displayableString,
					displayableString.Length, ref size);
				ReleaseDC(this.Handle, hDC);
				if(this.Width < size.cx)
				{
					tp.SetToolTip(this, displayableString);
				}
				else
				{
					tp.SetToolTip(this, "");
				}
			}
			else
			{
				tp.SetToolTip(this, "");
			}
		}

		protected override void Dispose(bool disposing)
		{
			// The tooltip is disposed only on an explicit dispose, before the base list box.
			if (disposing)
				tp.Dispose();
			base.Dispose(disposing);
		}

		protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
		{
			DoToolTip(e);
		}
		
		protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
		{
			DoToolTip(e);
		}
	}
}
