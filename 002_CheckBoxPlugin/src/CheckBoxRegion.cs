/*
 * Wraps the drawing canvas as a worksheet region and keeps the checked state in that canvas. On
 * evaluation it defines the region's variable as 1 or 0, and it saves the state as an XML
 * attribute. It can also show a standard checkbox control that forwards its clicks to the canvas
 * as a space command.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;

namespace CheckBoxPlugin
{
	internal class CheckBoxRegion : RegionHolder<CheckBoxCanvas>, IRegionForViewer
	{
		public bool Checked
		{
			get
			{
				return canv.Checked;
			}
			set
			{
				canv.Checked = value;
			}
		}
		
		CheckBox cb = new CheckBox();

		public CheckBoxRegion(SessionProfile sessionProfile) : base(sessionProfile)
		{
			Checked = false;
			DescriptionLocation = ElementPosition.Left;
			Init();
		}

		public CheckBoxRegion(CheckBoxRegion region) : base(region)
		{
			this.Checked = region.Checked;
			Init();
		}
		
		public void Init()
		{
			// Every canvas change requests evaluation and records a history step tagged "checked".
			canv.Changed += (RegionBase sender) =>
			{
				this.RequestEvaluation(true);
				this.CreateHistoryStep("checked");
			};
		}

		public override RegionBase Clone()
		{
			return new CheckBoxRegion(this);
		}

		public override void OnEvaluation(Store store)
		{
			try
			{
				// True defines the term as "1" and false as "0"; any exception becomes the
				// region's error text instead of propagating.
				store.AddDefinition(Entry.Create(Terms), new Entry(Checked ? "1" : "0"));
			}
			catch (Exception ex)
			{
				ErrorText = ex.Message;
			}
		}

		public override void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
		{
			// Convert.ToBoolean accepts "true" or "false" in any case and returns false when the
			// attribute is missing.
			Checked = Convert.ToBoolean(reader.GetAttribute("checked"));
			base.FromXml(reader, parsingContext);
		}

		public override void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
		{
			writer.WriteAttributeString("checked", Checked.ToString().ToLower());
			base.ToXml(writer, parsingContext);
		}
		
		public override HistoryStepBase GetHistoryStep()
		{
			return new CheckBoxHistoryStep(this);
		}
		
		public void UpdateLayout()
		{
			Description.SetCurrentValue();
			UpdateTranslation();
		}

		public void UpdateTranslation()
		{
			cb.Text = DescriptionText;
		}

		public bool CreateControlContent(System.Windows.Forms.Control control, ref bool showOrdinal)
		{
			cb.Location = new System.Drawing.Point(3, 0);
			cb.Size = new System.Drawing.Size(control.Width - 3, cb.Height);
			UpdateTranslation();
			// The state is assigned before the handler is attached, so this initial sync does not
			// fire a toggle.
			cb.Checked = Checked;
			cb.CheckedChanged += (object sender, EventArgs e) =>
			{
				canv.Focused = true;
				// The toggle goes through the same space-command path as the keyboard, so
				// evaluation and repaint follow.
				canv.OnCommandSend(" ");
			};
			control.Size = new System.Drawing.Size(control.Width, cb.Height);
			control.Controls.Add(cb);
			return true;
		}
	}
	
}
