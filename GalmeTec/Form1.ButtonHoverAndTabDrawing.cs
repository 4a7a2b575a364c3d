/*
 * Gives the form its owner-drawn tabs and its hover feedback. The tab painter fills each tab and
 * centres its caption. Paired MouseHover and MouseLeave handlers swap each control's image between
 * a highlighted and a normal version and change its cursor. The remaining handlers pass audit-log
 * drawing to shared helpers, reload that log for the day picked in the date picker, and gate each
 * settings save behind its matching form check.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using System.ServiceProcess;

namespace GalmeTec {
	public partial class Form1 : System.Windows.Forms.Form {

		/// <summary>
		/// Paints one tab header per call. Every tab uses black text; only the selected tab gets
		/// coloured fills and a focus rectangle.
		/// </summary>
		void tabControl1_DrawItem(object sender, System.Windows.Forms.DrawItemEventArgs e) {

			Brush TextBrush;
			Rectangle TabRect = tabControl1.GetTabRect(e.Index);
			RectangleF TabTextArea;

			// A selected tab is painted white from 4 pixels in from its left edge, with an
			// orange-red strip along its top.
			if (e.State == (System.Windows.Forms.DrawItemState.Selected)) {
				e.Graphics.FillRectangle(Brushes.White, new Rectangle(e.Bounds.X + 4, e.Bounds.Y, e.Bounds.Width - 4, e.Bounds.Height));
				// The strip is the bounds height minus 21 pixels, so a 25-pixel-high tab gets a
				// 4-pixel strip. A height of 21 or less gives zero or negative height.
				e.Graphics.FillRectangle(Brushes.OrangeRed, new Rectangle(e.Bounds.X, e.Bounds.Y, e.Bounds.Width, e.Bounds.Height - 21));
				e.DrawFocusRectangle();
				TextBrush = Brushes.Black;
				// The selected text box is inset 3 pixels on every side. With centred vertical
				// alignment its midline is Y + H/2.
				TabTextArea = new RectangleF(TabRect.Left + 3, TabRect.Y + 3, TabRect.Width - 6, TabRect.Height - 6);
			}
			else {
				TextBrush = Brushes.Black;
				// Unselected tabs keep the full height after the 3-pixel top inset, so the midline
				// is Y + 3 + H/2. Their captions therefore sit 3 pixels lower than the selected
				// one.
				TabTextArea = new RectangleF(TabRect.Left + 3, TabRect.Y + 3, TabRect.Width - 6, TabRect.Height);
			}

			// Both the string format and the derived regular-style font are disposed when each
			// paint ends, so repeated redraws do not pile up GDI objects.
			using (StringFormat StrFormat = new StringFormat())
			using (Font TabFont = new Font(this.Font, FontStyle.Regular))
			{
				StrFormat.Alignment = StringAlignment.Center;
				StrFormat.LineAlignment = StringAlignment.Center;
				e.Graphics.DrawString(tabControl1.TabPages[e.Index].Text, TabFont, TextBrush, TabTextArea, StrFormat);
			}
		}

		private void pictureBox3_Click_1(System.Object sender, System.EventArgs e)
		{
			// Acts as a toggle: the balloon is shown when the tool tip holds no text for
			// pictureBox3, and hidden otherwise.
			if (string.IsNullOrEmpty(this.toolTip2.GetToolTip(pictureBox3)))
			{
				this.toolTip2.UseFading = true;
				this.toolTip2.UseAnimation = true;
				this.toolTip2.AutoPopDelay = 5000;
				this.toolTip2.InitialDelay = 500;
				this.toolTip2.ReshowDelay = 500;
				this.toolTip2.IsBalloon = true;
				// The balloon is placed 130 pixels left of and 85 pixels above the picture box's
				// origin and stays up for 5000 ms, matching AutoPopDelay.
				this.toolTip2.Show("Turning this to 'True' will do three things differently; we recommend keeping this set to 'False' unless you know what you are doing.  This is what happens when this setting is set to 'True': (1) Remote PowerShell throughput policies will be watched, and reset to zero if they get changed somehow. (2) Remote PowerShell sessions, when connected by HCdirSync will last 72 hours instead of just 24 hours. (3) Azure AD 'tenant initiated thread modification',  which is a defense mechanism from the Azure AD  against customers sending an out-of-control number of threads to batch processing servers, will be disabled. 80 threads will be enabled.", pictureBox3, -130, -85, 5000);
			}
			else
			{
				// Hide takes the same control the balloon was shown on, so it closes that balloon.
				this.toolTip2.Hide(pictureBox3);
			}
		}

			/// <summary>
			/// Each hover handler below follows the same pattern: set the highlighted image, then
			/// try a system cursor loaded by its numeric id.
			/// </summary>
			void pictureBox2_MouseHover(System.Object sender, System.EventArgs e)
		{
			this.pictureBox2.Image = (Image)GetQuestionImage2();
			try
			{
				// If loading that cursor throws, the catch falls back to the stock Hand cursor, so
				// hovering never surfaces an error.
				pictureBox2.Cursor = new System.Windows.Forms.Cursor(LoadCursor(IntPtr.Zero, 32649));
			}
			catch
			{
				pictureBox2.Cursor = System.Windows.Forms.Cursors.Hand;
			}
		}
			void pictureBox2_MouseLeave(System.Object sender, System.EventArgs e)
		{
			// The two picture boxes also restore the default cursor on leave.
			this.pictureBox2.Image = (Image)GetQuestionImage();
			pictureBox2.Cursor = System.Windows.Forms.Cursors.Default;
		}
			void pictureBox3_MouseHover(System.Object sender, System.EventArgs e)
		{
			this.pictureBox3.Image = (Image)GetQuestionImage2();
			try
			{
				pictureBox3.Cursor = new System.Windows.Forms.Cursor(LoadCursor(IntPtr.Zero, 32649));
			}
			catch
			{
				pictureBox3.Cursor = System.Windows.Forms.Cursors.Hand;
			}
		}
			void pictureBox3_MouseLeave(System.Object sender, System.EventArgs e)
		{
			this.pictureBox3.Image = (Image)GetQuestionImage();
			pictureBox3.Cursor = System.Windows.Forms.Cursors.Default;
		}
			void SaveSettings0_MouseHover(System.Object sender, System.EventArgs e)
		{
			this.SaveSettings0.Image = (Image)GetSaveImage2();
			try
			{
				SaveSettings0.Cursor = new System.Windows.Forms.Cursor(LoadCursor(IntPtr.Zero, 32649));
			}
			catch
			{
				SaveSettings0.Cursor = System.Windows.Forms.Cursors.Hand;
			}
		}
			/// <summary>
			/// The leave handlers from here down restore only the image and leave the cursor as it
			/// is.
			/// </summary>
			void SaveSettings0_MouseLeave(System.Object sender, System.EventArgs e)
		{
			this.SaveSettings0.Image = (Image)GetSaveImage();
		}

			void LocalADRootBrowse_MouseHover(System.Object sender, System.EventArgs e)
		{
			this.LocalADRootBrowse.Image = (Image)GetAddImage2();
			try
			{
				LocalADRootBrowse.Cursor = new System.Windows.Forms.Cursor(LoadCursor(IntPtr.Zero, 32649));
			}
			catch
			{
				LocalADRootBrowse.Cursor = System.Windows.Forms.Cursors.Hand;
			}
		}
			void LocalADRootBrowse_MouseLeave(System.Object sender, System.EventArgs e)
		{
			this.LocalADRootBrowse.Image = (Image)GetAddImage();
		}

			/// <summary>
			/// Recomputed on every mouse move. The list view hit-test tells whether the pointer is
			/// over a cell.
			/// </summary>
			void ListLicensing_MouseMove(System.Object sender, System.Windows.Forms.MouseEventArgs e)
		{
			ListViewHitTestInfo info = ListLicensing.HitTest(e.X, e.Y);

			// Over empty space or outside any item, no subitem is found and the cursor returns to
			// the default. Only positions over a subitem get the loaded cursor.
			if (info.SubItem == null)
			{
				ListLicensing.Cursor = System.Windows.Forms.Cursors.Default;
			}
			else
			{
				try
				{
					ListLicensing.Cursor = new System.Windows.Forms.Cursor(LoadCursor(IntPtr.Zero, 32649));
				}
				catch
				{
					ListLicensing.Cursor = System.Windows.Forms.Cursors.Hand;
				}
			}

		}

			void LogFolderBrowse_MouseHover(System.Object sender, System.EventArgs e)
		{
			this.LogFolderBrowse.Image = (Image)GetBrowseImage2();
			try
			{
				LogFolderBrowse.Cursor = new System.Windows.Forms.Cursor(LoadCursor(IntPtr.Zero, 32649));
			}
			catch
			{
				LogFolderBrowse.Cursor = System.Windows.Forms.Cursors.Hand;
			}
		}
			void LogFolderBrowse_MouseLeave(System.Object sender, System.EventArgs e)
		{
			this.LogFolderBrowse.Image = (Image)GetBrowseImage();
		}

			void ServiceStart_MouseHover(System.Object sender, System.EventArgs e)
		{
			this.ServiceStart.Image = (Image)GetStartImage2();
			try
			{
				ServiceStart.Cursor = new System.Windows.Forms.Cursor(LoadCursor(IntPtr.Zero, 32649));
			}
			catch
			{
				ServiceStart.Cursor = System.Windows.Forms.Cursors.Hand;
			}
		}
			void ServiceStart_MouseLeave(System.Object sender, System.EventArgs e)
		{
			this.ServiceStart.Image = (Image)GetStartImage();
		}

			void ServiceStop_MouseHover(System.Object sender, System.EventArgs e)
		{
			this.ServiceStop.Image = (Image)GetStopImage2();
			try
			{
				ServiceStop.Cursor = new System.Windows.Forms.Cursor(LoadCursor(IntPtr.Zero, 32649));
			}
			catch
			{
				ServiceStop.Cursor = System.Windows.Forms.Cursors.Hand;
			}
		}
			void ServiceStop_MouseLeave(System.Object sender, System.EventArgs e)
		{
			this.ServiceStop.Image = (Image)GetStopImage();
		}

			void ServiceTrigger_MouseHover(System.Object sender, System.EventArgs e)
		{
			this.ServiceTrigger.Image = (Image)GetTriggerImage2();
			try
			{
				ServiceTrigger.Cursor = new System.Windows.Forms.Cursor(LoadCursor(IntPtr.Zero, 32649));
			}
			catch
			{
				ServiceTrigger.Cursor = System.Windows.Forms.Cursors.Hand;
			}
		}
			void ServiceTrigger_MouseLeave(System.Object sender, System.EventArgs e)
		{
			this.ServiceTrigger.Image = (Image)GetTriggerImage();
		}

			void SyncingAttributes_MouseHover(System.Object sender, System.EventArgs e)
		{
			this.SyncingAttributes.Image = (Image)GetEditImage2();
			try
			{
				SyncingAttributes.Cursor = new System.Windows.Forms.Cursor(LoadCursor(IntPtr.Zero, 32649));
			}
			catch
			{
				SyncingAttributes.Cursor = System.Windows.Forms.Cursors.Hand;
			}
		}
			void SyncingAttributes_MouseLeave(System.Object sender, System.EventArgs e)
		{
			this.SyncingAttributes.Image = (Image)GetEditImage();
		}

			void btnDownloadSPLAReport_MouseHover(System.Object sender, System.EventArgs e)
		{
			this.btnDownloadSPLAReport.Image = (Image)GetDownloadImage2();
			try
			{
				btnDownloadSPLAReport.Cursor = new System.Windows.Forms.Cursor(LoadCursor(IntPtr.Zero, 32649));
			}
			catch
			{
				btnDownloadSPLAReport.Cursor = System.Windows.Forms.Cursors.Hand;
			}
		}
			void btnDownloadSPLAReport_MouseLeave(System.Object sender, System.EventArgs e)
		{
			this.btnDownloadSPLAReport.Image = (Image)GetDownloadImage();
		}

			void btnSumbitSPLAReport_MouseHover(System.Object sender, System.EventArgs e)
		{
			this.btnSumbitSPLAReport.Image = (Image)GetSubmit2Image();
			try
			{
				btnSumbitSPLAReport.Cursor = new System.Windows.Forms.Cursor(LoadCursor(IntPtr.Zero, 32649));
			}
			catch
			{
				btnSumbitSPLAReport.Cursor = System.Windows.Forms.Cursors.Hand;
			}
		}
			void btnSumbitSPLAReport_MouseLeave(System.Object sender, System.EventArgs e)
		{
			this.btnSumbitSPLAReport.Image = (Image)GetSubmitImage();
		}

			void btnDiagnose_MouseHover(System.Object sender, System.EventArgs e)
		{
			this.btnDiagnose.Image = (Image)GetDiagnose2Image();
			try
			{
				btnDiagnose.Cursor = new System.Windows.Forms.Cursor(LoadCursor(IntPtr.Zero, 32649));
			}
			catch
			{
				btnDiagnose.Cursor = System.Windows.Forms.Cursors.Hand;
			}
			
		}
			void btnDiagnose_MouseLeave(System.Object sender, System.EventArgs e)
		{
			this.btnDiagnose.Image = (Image)GetDiagnoseImage();
		}

			void btnActivate_MouseHover(System.Object sender, System.EventArgs e)
		{
			// The image depends on the button's caption. This literal must match the one in
			// btnActivate_MouseLeave exactly, or hover and leave will show images from different
			// sets.
			if (this.btnActivate.Text == "Upgrade REgistration")
			{
				this.btnActivate.Image = (Image)GetRefresh2Image();
			}
			else
			{
				this.btnActivate.Image = (Image)GetActivate2Image();
			}
			try
			{
				btnActivate.Cursor = new System.Windows.Forms.Cursor(LoadCursor(IntPtr.Zero, 32649));
			}
			catch
			{
				btnActivate.Cursor = System.Windows.Forms.Cursors.Hand;
			}
		}

			void btnActivate_MouseLeave(System.Object sender, System.EventArgs e)
		{
			// Mirrors the hover test with the branches swapped: any caption other than the literal
			// gets the activate image, and that literal gets the refresh image.
			if (this.btnActivate.Text != "Upgrade REgistration")
			{
				this.btnActivate.Image = (Image)GetActivateImage();
			}
			else
			{
				this.btnActivate.Image = (Image)GetRefreshImage();
			}
		}
			/// <summary>
			/// All three audit-log draw handlers pass StringAlignment.Near to shared helpers, so
			/// headers, items and subitems use the same alignment.
			/// </summary>
			void AuditLogs_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
		{
			DrawColumnHeader(e, StringAlignment.Near);
		}

			void AuditLogs_DrawItem(object sender, DrawListViewItemEventArgs e)
		{
			DrawItem(e, StringAlignment.Near);
		}

			void AuditLogs_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
		{
			DrawSubItem(e, StringAlignment.Near);
		}

			void dateTimePicker1_ValueChanged(System.Object sender, System.EventArgs e)
		{
			string startTime, endTime;

			// The time part is dropped and the invariant culture is used, so both bounds read
			// yyyy-MM-dd followed by a fixed start or end of day, whatever the user's locale.
			// Together they cover the whole picked day.
			startTime = dateTimePicker1.Value.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " 00:00:00";
			endTime = dateTimePicker1.Value.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " 23:59:59";

			// The list is emptied before reloading; otherwise entries from the earlier day would
			// stay mixed with the new ones.
			this.AuditLogs.Items.Clear();
			DisplayAuditLogs(startTime, endTime);
		}

			void  SaveSettings1_Click(System.Object sender, System.EventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;

			// One connector type is checked by VerifyFormValues1 and saved with false. Every other
			// selected index goes through VerifyFormValues1Ex and saves with true. A failed check
			// skips the save.
			if (this.ConnectorType.SelectedIndex == Connector.Office365)
			{
				if (VerifyFormValues1())
				{
					SaveRegistry1(false);
				}
			}
			else
			{
				if (VerifyFormValues1Ex())
				{
					SaveRegistry1(true);
				}
			}

			Cursor.Current = Cursors.Default;
		}
		void SaveSettings2_Click(System.Object sender, System.EventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;

			// As with the first settings page, nothing is written unless VerifyFormValues2 returns
			// true. The wait cursor covers both the check and the save.
			if (VerifyFormValues2())
			{
				SaveRegistry2();
			}

			Cursor.Current = Cursors.Default;
		}		
	}
}
