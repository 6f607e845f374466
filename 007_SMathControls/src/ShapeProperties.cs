/*
 * A modal dialog that edits a shape's numeric properties by building one row at run time for each
 * property: a label, a text box and, when the value has units, a unit drop-down. AddProperty turns
 * a raw coordinate into a displayed value through CoordsToScale, stacks the rows using a running y
 * offset, then grows the form and moves the buttons below the last row. Each row remembers the
 * unit it currently shows. Switching the unit recomputes the text so the quantity stays the same.
 * After the dialog closes, GetProperty finds a row by title and converts its text back with
 * ScaleToCoords. Two enums for resize-handle positions and snap flags follow the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace SMath.Controls {
	public class ShapeProperties : System.Windows.Forms.Form
	{
		/// <summary>
		/// Divisor in CoordsToScale and multiplier in ScaleToCoords for non-custom properties, so
		/// it must be set before any AddProperty or GetProperty call.
		/// </summary>
		public float DefaultScale;
		/// <summary>
		/// Top of the next row: starts at 10 and grows by 24 with each added property.
		/// </summary>
		private int y = 10;
		/// <summary>
		/// Rows keyed by title; AddProperty refuses duplicate titles.
		/// </summary>
		Dictionary<string, ShapeProperty> props = new Dictionary<string, ShapeProperty>();
		private RegionBase region;
		private SessionProfile sessionProfile;

		public ShapeProperties(SessionProfile sessionProfile, RegionBase region)
		{
			this.region = region;
			this.sessionProfile = sessionProfile;
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

		}

		public ShapeProperties(SessionProfile sessionProfile, RegionBase region, string shapeName) : this(sessionProfile, region)
		{
			this.Text = shapeName + " - Properties";
		}

		/// <summary>
		/// An unknown title gives 0 and an index of -1; otherwise the row's current unit index is
		/// returned and its text is converted back in the unit the row currently shows.
		/// </summary>
		public float GetProperty(string title, out int unitSelectedIndex)
		{
			ShapeProperty prop;
			if (this.props.TryGetValue(title, out prop))
			{
				unitSelectedIndex = prop.cbb.SelectedIndex;
				return ScaleToCoords(prop.tb.Text, prop.initTerms, prop.customParam);
			}
			unitSelectedIndex = -1;
			return 0;
		}

		public void AddProperty(string title, TDouble value, MItem initTerms, int selIndx, bool customParam)
		{
			// A duplicate title only shows a message and adds no row.
			if(this.props.ContainsKey(title))
			{
				MessageBox.Show("Object properties must have unique titles.");
				return;
			}

			TDouble txt;
			try
			{
				// A value that carries text is shown as is; only a bare number is converted from
				// coordinates. If the conversion throws, the property is skipped without any
				// message.
				if(string.IsNullOrEmpty(value.Text))
					txt = CoordsToScale((float)value.ToDouble(), initTerms, customParam);
				else
					txt = value;
			}
			catch
			{
				return;
			}
			int h = 24;
			// Height covers rows so far, one new 24 px row, the button and a 16 px margin; for the
			// first row with a 23 px button this is 10 + 23 + 16 + 24 = 73.
			this.ClientSize = new System.Drawing.Size(365, this.y + this.btnOk.Height + 16 + h);

			this.props.Add(title, new ShapeProperty(this.sessionProfile, this.region, initTerms, this, title, txt, this.y, customParam, selIndx));
			this.y += h;

			// Buttons sit 6 px below the new y, right-aligned with 10 px gaps.
			this.btnCancel.Location = new Point(this.ClientSize.Width - this.btnCancel.Width - 10, this.y + 2 + 4);
			this.btnOk.Location = new Point(this.btnCancel.Left - this.btnOk.Width - 10, this.y + 2 + 4);
		}

		/// <summary>
		/// One dialog row: its controls plus the unit (initTerms) in which the text box value is
		/// currently expressed.
		/// </summary>
		class ShapeProperty
		{
			private RegionBase region;
			private SessionProfile sessionProfile;
			public Label lbl = new Label();
			public TextBox tb = new TextBox();
			public ComboBox cbb = new ComboBox();
			public bool customParam;
			public MItem initTerms;

			public List<MItem> possibleUnits;

			public ShapeProperty(SessionProfile sessionProfile, RegionBase region, MItem initTerms, Form form, string title, TDouble value, int y, bool customParam, int selIndx)
			{
				this.region = region;
				this.sessionProfile = sessionProfile;
				this.customParam = customParam;
				this.initTerms = initTerms;

				this.lbl.Text = title;

				if (string.IsNullOrEmpty(value.Text))
					this.tb.Text = MathMethods.LongNumber(System.Math.Round(value.ToDouble(), 5));
				else
					this.tb.Text = value.Text;
				this.lbl.Location = new Point(10, y + 2);
				this.lbl.Size = new Size(165, this.lbl.Height);
				//
				int indxSelected = -1;

				// A unitless value (Constants.One) gets a hidden, disabled drop-down and no unit
				// list.
				if (initTerms != Constants.One)
				{
					this.possibleUnits = GetListOfUnits(initTerms);

					for (int i = 0; i < this.possibleUnits.Count ; i++)
					{
						var unit = this.possibleUnits[i];
						// Shown names drop quotes, turn "*" into spaces and braces into
						// parentheses; the list itself keeps the original items.
						this.cbb.Items.Add(unit.ToString().Replace("'", "").Replace("*", " ").Replace("{", "(").Replace("}", ")"));

						// Picks the first listed unit whose symbolic evaluation equals the
						// incoming unit.
						if(indxSelected == -1 && initTerms == Decision.SymbolicCalculation(unit.ToEntry(), this.region.Parent.GetEvaluationContext().CreateStore()))
						{
							indxSelected = i;
						}
					}
					this.cbb.SelectedIndex = indxSelected > -1 ? indxSelected : 0;
					// The stored unit becomes the matched list entry, so later conversions start
					// from a unit the box can show; with no match the shown value is converted
					// into the first entry.
					if (indxSelected > -1)
						this.initTerms = this.possibleUnits[this.cbb.SelectedIndex];
					else
						this.cbb_SelectedIndexChanged(this.cbb, null);


					this.cbb.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;

					this.cbb.SelectedIndexChanged += new EventHandler(cbb_SelectedIndexChanged);
				}
				else
				{
					this.cbb.SelectedText = "1";
					this.cbb.Enabled = false;
					this.cbb.Visible = false;
				}
				this.cbb.Size = new System.Drawing.Size(65, this.cbb.Height);
				this.cbb.Location = new Point(form.ClientSize.Width - this.cbb.Width - 10, y);


				// With the drop-down hidden, the text box widens by 70 px and shifts right by 70,
				// so its right edge lines up with the hidden drop-down's right edge.
				int adj = this.cbb.Visible == false ? this.cbb.Width + 5 : 0;

				this.tb.Size = new Size(110 + adj, this.tb.Height);
				this.tb.Location = new Point(this.cbb.Left - this.tb.Width - 5 + adj, y);

				this.tb.Validating += new CancelEventHandler(tb_Validating);

				form.Controls.Add(this.tb);
				form.Controls.Add(this.cbb);
				form.Controls.Add(this.lbl);

				// A caller-supplied index restores an earlier unit choice and converts the text
				// into that unit; an index past the list is ignored.
				if(selIndx > -1 && this.cbb.Items.Count > selIndx)
				{
					this.cbb.SelectedIndex = selIndx;
					this.cbb_SelectedIndexChanged(this.cbb, null);
				}
			}

			/// <summary>
			/// Builds a postfix term list meaning text × current unit ÷ selected unit, so 2 shown
			/// in m becomes 200 when cm is chosen.
			/// </summary>
			private void cbb_SelectedIndexChanged(object sender, EventArgs e)
			{
				Store store = this.region.Parent.GetEvaluationContext().CreateStore();
				var item = new List<Term>() { new Term(this.tb.Text, TermType.Number) };
				item.AddRange(this.initTerms.ToTerms());
				item.Add(new Term("*", TermType.Operator, 2));
				item.AddRange(this.possibleUnits[this.cbb.SelectedIndex].ToTerms());
				item.Add(new Term("/", TermType.Operator, 2));
				TNumber selValue = Decision.NumericCalculation(item.ToArray(), ref store);

				tb.Text = MathMethods.LongNumber(selValue.obj.ToDouble());
				// Updating the current unit keeps the next switch or read-back consistent with the
				// displayed number.
				this.initTerms = this.possibleUnits[this.cbb.SelectedIndex];

				this.tb.Focus();
				this.tb.SelectAll();
			}

			/// <summary>
			/// Text that does not parse as an invariant-culture decimal cancels validation and
			/// keeps focus in the box; NumberStyles.Any also accepts signs, separators and currency
			/// symbols.
			/// </summary>
			private void tb_Validating(object sender, CancelEventArgs e)
			{
				decimal output;
				if (!decimal.TryParse(this.tb.Text, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out output))
				{
					e.Cancel = true;
					this.tb.SelectAll();
				}
			}

			/// <summary>
			/// Divides the initial unit by each built-in linear unit's value in the output unit
			/// system. A quotient becomes the new candidate when its term list is shorter than the
			/// current one; the first accepted candidate must be more than 2 terms shorter. When a
			/// quotient is exactly the number 1, every built-in unit with that dimension
			/// description is listed and the scan stops.
			/// </summary>
			public List<MItem> GetListOfUnits(MItem initial)
			{
				List<MItem> lst = new List<MItem>();
				if (initial != Constants.One)
				{
					String unitsDef = string.Empty;
					MItem dimCurrent = initial;
					Store store = this.region.Parent.GetEvaluationContext().CreateStore();
					foreach (var info in UnitsManager.BuiltInUnitsLinear)
					{
						Term[] terms = info.Value.GetRelationBySystem(store.OutputUnitsSystem, false);
						if(terms != null)
						{
							var item = initial / Decision.NumericCalculation(terms, ref store).obj.Units;

							int offset = 0;
							if (string.IsNullOrEmpty(unitsDef))
								offset = 2;
							Term[] tc = item.ToTerms();
							Term[] tp = dimCurrent.ToTerms();
							bool tests = tc.Length + offset < tp.Length;
							bool testd = tc.Length == 1 && tc[0].Type == TermType.Number && tc[0].Text == "1";
							if(tests || testd)
							{
								unitsDef = info.Key;
								dimCurrent = item;
								if(testd)
								{
									foreach(var x in UnitsManager.BuiltInUnitsLinear)
									{
										if (x.Value.DimensionDescription == info.Value.DimensionDescription)
											lst.Add(new MItem(x.Key));
									}
									break;
								}
							}
						}
					}
				}
				// With no exact match the list holds only the initial unit, so the drop-down
				// always has at least one entry.
				if (lst.Count == 0)
					lst.Add(initial);
				return lst;
			}
		}

		private void btnOk_Click(object sender, System.EventArgs e)
		{
			// Cancel needs no handler because the designer sets its DialogResult.
			this.DialogResult = System.Windows.Forms.DialogResult.OK;
		}


		/// <summary>
		/// For non-custom properties computes value × unit ÷ DefaultScale, e.g. 50 with scale 10
		/// gives 5. A custom property with units skips the scale, and a unitless custom one passes
		/// through unchanged.
		/// </summary>
		public TDouble CoordsToScale(float value, MItem initTerms, bool customParam)
		{
			if(initTerms != Constants.One || !customParam)
			{
				List<Term> terms = new List<Term>();
				terms.Add(new Term(MathMethods.LongNumber(value), TermType.Number));
				terms.AddRange(initTerms.ToTerms());
				terms.Add(new Term("*", TermType.Operator, 2));
				if(!customParam)
				{
					terms.Add(new Term(MathMethods.LongNumber(DefaultScale), TermType.Number));
					terms.Add(new Term("/", TermType.Operator, 2));
				}
				Store store = this.region.Parent.GetEvaluationContext().CreateStore();
				return new TDouble(Decision.NumericCalculation(terms.ToArray(), ref store).obj.ToDouble());
			}
			else
				return new TDouble(value);
		}


		/// <summary>
		/// Inverse of CoordsToScale: multiplies by DefaultScale instead of dividing, so 5 with
		/// scale 10 gives 50. Unitless custom text is parsed with the invariant culture.
		/// </summary>
		public float ScaleToCoords(string value, MItem initTerms, bool customParam)
		{
			if(initTerms != Constants.One || !customParam)
			{
				List<Term> terms = new List<Term>();
				terms.Add(new Term(value, TermType.Number));
				terms.AddRange(initTerms.ToTerms());
				terms.Add(new Term("*", TermType.Operator, 2));
				if(!customParam)
				{
					terms.Add(new Term(MathMethods.LongNumber(DefaultScale), TermType.Number));
					terms.Add(new Term("*", TermType.Operator, 2));
				}
				Store store = this.region.Parent.GetEvaluationContext().CreateStore();
				return (float)Decision.NumericCalculation(terms.ToArray(), ref store).obj.ToDouble();
			}
			else
				return (float)Convert.ToDouble(value, CultureInfo.InvariantCulture);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}


		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.btnOk = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// btnOk
			// 
			this.btnOk.Location = new System.Drawing.Point(126, 227);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(75, 23);
			this.btnOk.TabIndex = 0;
			this.btnOk.Text = "OK";
			this.btnOk.UseVisualStyleBackColor = true;
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(207, 227);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 0;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// ShapeProperties
			// 
			this.AcceptButton = this.btnOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(294, 262);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOk);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ShapeProperties";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Shape Properties";
			this.ResumeLayout(false);

		}
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.Button btnCancel;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		#endregion
	}

	/// <summary>
	/// None plus the four corners and four edge midpoints of a bounding box.
	/// </summary>
	public enum SizeType
	{
		None,
		TopLeft,
		Top,
		TopRight,
		Left,
		Right,
		BottomLeft,
		Bottom,
		BottomRight
	}

	/// <summary>
	/// Bit flags that can be combined, e.g. Start | End has value 5.
	/// </summary>
	[Flags]
	public enum SnapType
	{
		None = 0x00,
		Start = 0x01,
		Center = 0x02,
		End = 0x04
	}
}
