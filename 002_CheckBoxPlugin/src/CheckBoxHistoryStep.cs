/*
 * Snapshots a checkbox region's Checked value, writes it back when the step is applied, and treats
 * steps with different values as unequal.
 */
using System;
using SMath.Controls;

namespace CheckBoxPlugin
{
	class CheckBoxHistoryStep : HistoryStepBase
	{
		bool Checked;
		
		public CheckBoxHistoryStep(CheckBoxRegion region) : base(region)
		{
			Checked = region.Checked;
		}
		
		public override void Apply(RegionBase region)
		{
			CheckBoxRegion checkBoxRegion = region as CheckBoxRegion;
			checkBoxRegion.Checked = Checked;
			base.Apply(region);
		}
		
		public override bool Equals(object obj)
		{
			CheckBoxHistoryStep checkBoxHistoryStep = obj as CheckBoxHistoryStep;
			if (checkBoxHistoryStep == null || checkBoxHistoryStep.Checked != Checked) return false;
			return base.Equals(obj);
		}
		
		public override int GetHashCode()
		{
			// Ignoring Checked here stays consistent with Equals, because equal steps are also
			// equal in the base.
			return base.GetHashCode();
		}
	}
}
