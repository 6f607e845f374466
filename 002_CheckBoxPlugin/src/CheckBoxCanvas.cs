/*
 * Draws a small square region that toggles its checked state on a click or a space command and
 * records a history step on each real change; its own evaluation does nothing.
 */
using System.Drawing;
using System.Windows.Forms;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;

namespace CheckBoxPlugin
{
	internal class CheckBoxCanvas : RegionEvaluable
	{
		private bool isChecked;
		internal bool Checked {
			get
			{
				return this.isChecked;
			}
			set
			{
				// Assigning the current value is a no-op, so repeated assignments never add
				// duplicate history steps.
				if (this.isChecked != value)
				{
					this.isChecked = value;
					CreateHistoryStep("");
				}
			}
		}

		public CheckBoxCanvas(SessionProfile sessionProfile) : base(sessionProfile)
		{			
			Size = new Size(22, 22);
		}

		public CheckBoxCanvas(CheckBoxCanvas region) : base(region)
		{
		}

		public override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			// The fill is inset by one pixel on every side, so a 22-wide InnerBounds gives a
			// 20-wide fill; black means checked.
			e.Graphics.FillRectangle(this.Checked ? Brushes.Black : Brushes.LightGray, e.ClipRectangle.X + 1, e.ClipRectangle.Y + 1, InnerBounds.Width - 2, InnerBounds.Height - 2);
		}

		public override void OnMouseDown(MouseEventArgs e)
		{
			Checked = !Checked;
			Invalidate();
			base.OnMouseDown(e);
		}

		public override void OnCommandSend(string value)
		{
			// A space toggles, requests evaluation and repaints, then returns without passing the
			// space to the base handler.
			if (value == " ")
			{
				Checked = !Checked;
				RequestEvaluation(false);
				Invalidate();
				return;
			}
			base.OnCommandSend(value);
		}

		public override SMath.Controls.RegionBase Clone()
		{
			return new CheckBoxCanvas(this);
		}

		public override void OnEvaluation(Store store)
		{
		}
	}
}
