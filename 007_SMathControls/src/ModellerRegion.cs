/*
 * Hosts a drawing canvas in a worksheet region and links its shapes to math definitions in the
 * evaluation store. On each evaluation the region scans the store for candidate template,
 * predefined-layout and depended-layout definitions. It compiles the chosen template set into
 * canvas templates, resolves layout keys and scales, and publishes the canvas primitives back into
 * the store as a matrix under the region's own name. A chosen predefined layout is then evaluated
 * against that matrix and view parameters, and its results feed back into zoom, shift, selection
 * and the shape list before every primitive is compiled against its template. Selections, canvas
 * flags and primitives persist through FromXml and ToXml, and the canvas reached through canv is
 * the state all these steps share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace SMath.Controls
{
	/// <summary>
	/// Class of Modeller region handler.
	/// </summary>
	public class ModellerRegion : RegionHolder<DrawingCanvas>
	{
		#region Variables and constants
		/// <summary>
		/// Name of currently selected shape templates.
		/// </summary>
		internal string selectedTemplateName;
		/// <summary>
		/// Possible shape templates.
		/// </summary>
		internal List<string> possibleTemplateNames = new List<string>();

		/// <summary>
		/// Name of currently selected predifined layout.
		/// </summary>
		internal string selectedPredifinedLayout;
		/// <summary>
		/// Possible predifined layouts.
		/// </summary>
		internal List<string> possiblePredifinedLayouts = new List<string>();

		/// <summary>
		/// Name of currently selected depended layout.
		/// </summary>
		internal string selectedDependedLayout;
		/// <summary>
		/// Possible depended layouts.
		/// </summary>
		internal List<string> possibleDependedLayouts = new List<string>();
		/// <summary>
		/// Layouts. Keys - indexes, values - scales.
		/// </summary>
		public Dictionary<long, TNumber> Layouts = new Dictionary<long, TNumber>();

		/// <summary>
		/// Value of last clicked Print in Modeller.
		/// </summary>
		public double printValue;
		#endregion

		/// <summary>
		/// Gets or sets a value indicating whether templates frame is visible.
		/// </summary>
		/// <value><c>true</c> if templates frame is visible; otherwise, <c>false</c>.</value>
		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.Description("Whether templates frame is visible")]
		[System.ComponentModel.DefaultValue(true)]
		[System.ComponentModel.RefreshProperties(System.ComponentModel.RefreshProperties.Repaint)]
		public bool DrawTemplates
		{
			// Pure pass-through to the canvas, so the flag lives only in the canvas and the region
			// keeps no copy of its own.
			get { return canv.DrawTemplates; }
			set { canv.DrawTemplates = value; }
		}
		/// <summary>
		/// Gets or sets a value indicating whether scale is visible.
		/// </summary>
		/// <value><c>true</c> if scale is visible; otherwise, <c>false</c>.</value>
		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.Description("Whether scale is visible")]
		[System.ComponentModel.DefaultValue(true)]
		[System.ComponentModel.RefreshProperties(System.ComponentModel.RefreshProperties.Repaint)]
		public bool DrawScale
		{
			// Forwards to the canvas like DrawTemplates; ToXml writes this flag only when it is
			// false.
			get { return canv.DrawScale; }
			set { canv.DrawScale = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether region is in evaluation.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if region is in evaluation; otherwise, <c>false</c>.
		/// </value>
		public override bool InEvaluation
		{
			get { return base.InEvaluation; }
			set
			{
				// The canvas is updated before the base, so both hold the new state; the getter
				// reads only the base value.
				canv.InEvaluation = value;
				base.InEvaluation = value;
			}
		}

		/// <summary>
		/// Gets resize bounds.
		/// </summary>
		/// <value>Resize bounds.</value>
		protected override Rectangle ResizeBounds
		{
			// The resize area is the canvas rectangle minus the template button strip when that
			// strip is drawn; e.g. a 400-pixel-wide canvas with ButtonSize 32 gives a 368-wide
			// rectangle with DrawTemplates true and the full 400 with it false.
			get { return new Rectangle(canv.Location.X, canv.Location.Y, canv.Size.Width - (canv.DrawTemplates ? canv.ButtonSize : 0), canv.Size.Height); }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ModellerRegion"/> class.
		/// </summary>
		/// <param name="sessionProfile">The profile of worksheet.</param>
		public ModellerRegion(Manager.SessionProfile sessionProfile) : base(sessionProfile)
		{
			// Selections start as empty strings, which every later check treats as no selection;
			// the candidate lists stay empty until GetPossibleItemsLists runs.
			printValue = 0d;
			selectedTemplateName = string.Empty;
			selectedPredifinedLayout = string.Empty;
			selectedDependedLayout = string.Empty;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ModellerRegion"/> class.
		/// </summary>
		/// <param name="region">The region from which properties should be copied.</param>
		public ModellerRegion(ModellerRegion region) : base(region)
		{
			// Copies only the selections and the print value; the copy's candidate lists and
			// Layouts start empty and are filled by GetPossibleItemsLists and ParseLayout on its
			// next InitLayout or OnEvaluation.
			printValue = region.printValue;
			selectedTemplateName = region.selectedTemplateName;
			selectedPredifinedLayout = region.selectedPredifinedLayout;
			selectedDependedLayout = region.selectedDependedLayout;
		}

		#region Calculating
		/// <summary>
		/// Gets the possible items lists.
		/// </summary>
		/// <param name="store">The store.</param>
		private void GetPossibleItemsLists(Store store)
		{
			// Shape templates list
			if (selectedTemplateName == null) selectedTemplateName = string.Empty;
			// Template candidates are store entries whose result is a sys function with more than
			// two arguments; a name already listed is skipped, so a name defined several times
			// appears once.
			possibleTemplateNames.Clear();
			for (int i = 0; i < store.Count; i++)
			{
				if (store[i].Result.ArgsCount > 2 && store[i].Result.Text == Functions.Sys &&
					store[i].Result.Type == TermType.Function && !possibleTemplateNames.Contains(store[i].Name))
				{
					possibleTemplateNames.Add(store[i].Name);
				}
			}
			// A selection that matches no candidate is reset to empty, so later steps see no
			// selection rather than a stale name; the two lists below follow the same pattern.
			if (!possibleTemplateNames.Contains(selectedTemplateName)) selectedTemplateName = string.Empty;

			// Predifined layouts list
			if (selectedPredifinedLayout == null) selectedPredifinedLayout = string.Empty;
			// Predefined-layout candidates are entries whose result is a mat function with
			// arguments, plus any entry with at least one variable, which admits every function
			// definition whatever its result.
			possiblePredifinedLayouts.Clear();
			for (int i = 0; i < store.Count; i++)
			{
				if ((store[i].Result.ArgsCount > 0 && store[i].Result.Text == Functions.Mat &&
					store[i].Result.Type == TermType.Function) || store[i].Variables.Length >= 1)
				{
					if (!possiblePredifinedLayouts.Contains(store[i].Name))
					{
						possiblePredifinedLayouts.Add(store[i].Name);
					}
				}
			}
			if (!possiblePredifinedLayouts.Contains(selectedPredifinedLayout)) selectedPredifinedLayout = string.Empty;

			// Depended layouts list
			if (selectedDependedLayout == null) selectedDependedLayout = string.Empty;
			// Depended-layout candidates are narrower: only mat function results, without the
			// variable-count alternative used for predefined layouts.
			possibleDependedLayouts.Clear();
			for (int i = 0; i < store.Count; i++)
			{
				if (store[i].Result.ArgsCount > 0 && store[i].Result.Text == Functions.Mat &&
					store[i].Result.Type == TermType.Function && !possibleDependedLayouts.Contains(store[i].Name))
				{
					possibleDependedLayouts.Add(store[i].Name);
				}
			}
			if (!possibleDependedLayouts.Contains(selectedDependedLayout)) selectedDependedLayout = string.Empty;
		}

		/// <summary>
		/// Initializes the layout. Must be overriden and should call <see cref="O:SMath.Controls.RegionBase.InitLayout"/>.
		/// </summary>
		/// <param name="store">The store.</param>
		/// <remarks>
		/// This method is called before <see cref="M:SMath.Controls.RegionBase.OnResize"/>.
		/// </remarks>
		public override void InitLayout(Store store)
		{
			// Partial optimization is set before the candidate scan, the same order OnEvaluation
			// uses before its own scan.
			store.Optimization = OptimizationType.Partial;

			// Collect items list
			GetPossibleItemsLists(store);

			// Call base
			base.InitLayout(store);
		}

		/// <summary>
		/// Parses the layout and fills Dictionary with layouts. 
		/// Sets current layout as first element in this Dictinary.
		/// </summary>
		/// <param name="store">The store.</param>
		/// <param name="layouts">The dictionary layouts. Index - scale.</param>
		/// <returns><c>true</c> if layouts are parsed successfully; otherwise <c>false</c>.</returns>
		private bool ParseLayout(Store store, out Dictionary<long, TNumber> layouts)
		{
			// OnEvaluation passes the Layouts field itself as this out argument, so both names
			// refer to the same storage; after this line Layouts already points at the dictionary
			// being filled, which the loops over Layouts below depend on.
			layouts = new Dictionary<long, TNumber>();
			// Calculate depended layout value
			if (!string.IsNullOrEmpty(selectedDependedLayout))
			{
				// The depended layout must evaluate to a matrix whose column 0 holds layout keys
				// and column 1 the matching scales; a non-matrix result adds no rows and falls
				// through to the default below.
				Entry definition = GetDefinitionByName(store, selectedDependedLayout, false, new Term[0]).Result;
				try
				{
					TNumber num = Decision.NumericCalculation(definition, store);
					if (num.obj is TMatrix)
					{
						for (int i = 0; i < ((TMatrix)num.obj).unit.GetLength(0); i++)
						{
							// Convert.ToInt64 rounds each key to the nearest integer, so 2.4
							// becomes key 2; a repeated key makes Add throw, which the catch below
							// turns into an error and a false result.
							layouts.Add(Convert.ToInt64(((TMatrix)num.obj).unit[i, 0].obj.ToDouble()), ((TMatrix)num.obj).unit[i, 1]);
						}
					}
				}
				catch
				{
					// Depended layout evaluation error
					ShowError(new MathException(Errors.InvalidParameters, Term.Empty), Term.Empty);
					// On failure the dictionary keeps any rows added before the exception, and the
					// canvas layout, selection and primitives below are left unchanged.
					return false;
				}
			}
			// With no depended layout, or one that yields no rows, a single layout with key 0 and
			// the canvas default scale is used.
			if (layouts.Count == 0) layouts.Add(0, canv.DefaultScale);

			// Update current scale
			foreach (KeyValuePair<long, TNumber> pair in Layouts)
			{
				// Only the first pair the dictionary enumerates becomes the current layout; the
				// loop breaks after one step.
				canv.CurrentLayout = pair;
				break;
			}
			// CHeck primitives for selected layout
			if (canv.CurrentShape != null)
			{
				// A selected shape that belongs to a different layout than the new current one is
				// deselected.
				if (canv.CurrentShape.LayoutId != canv.CurrentLayout.Key)
				{
					canv.CurrentShape = null;
				}
			}
			// Walking backwards lets RemoveAt run without skipping elements; e.g. with only the
			// default key 0, every primitive whose LayoutId is nonzero is dropped.
			for (int i = canv.Primitives.Count - 1; i >= 0; i--)
			{
				if (!Layouts.ContainsKey(canv.Primitives[i].LayoutId))
				{
					canv.Primitives.RemoveAt(i);
				}
			}
			return true;
		}

		/// <summary>
		/// Called when region's math terms de-serialized. May be overriden.
		/// </summary>
		/// <param name="store">The store.</param>
		public override void OnEvaluation(Store store)
		{
			// Return if evaluation error
			if (Terms.Length == 1 && Terms[0].Text == "#")
			{
				// A region whose sole term is the error marker stops here, before the canvas or
				// store are touched and without reaching base.OnEvaluation.
				ShowError(new MathException(Errors.EvaluationError, Terms[0]), Terms[0]);
				return;
			}
			// The canvas receives the parent worksheet again on every evaluation.
			canv.ParentWorksheet = Parent;
			store.Optimization = OptimizationType.Partial;

			// Collect items list
			GetPossibleItemsLists(store);

			// Calculate shape templates
			if (!string.IsNullOrEmpty(selectedTemplateName))
			{
				// The variable form is looked up first, and the function form only when that
				// lookup yields no Result.
				Definition definition = GetDefinitionByName(store, selectedTemplateName, false, new Term[0]);
				if (definition.Result == null) definition = GetDefinitionByName(store, selectedTemplateName, true, new Term[0]);
				// FunctionLoader2D returns null when the definition's answer reduces to no terms,
				// which leads to the template list being cleared below.
				List<Shape> shapes = FunctionLoader2D(definition, store);
				// Set Shape.Variable to zero for function definitions
				if (definition.IsFunction)
				{
					// The definition added here maps the function's first parameter name to the
					// value 0 in the store.
					store.AddDefinition(definition.Variables[0].Text, new Term[0], new Entry("0"));
				}
				if (shapes != null)
				{
					// New templates are built in a temporary list and swapped into the canvas only
					// once all of them are built.
					List<ShapeTemplate> tempTemplates = new List<ShapeTemplate>(shapes.Count);
					for (int i = 0; i < shapes.Count; i++)
					{
						if (shapes[i] != null)
						{
							ShapeTemplate template = new ShapeTemplate();
							template.Shape = new Shape(shapes[i].Terms);
							template.Shape.Name = shapes[i].Name;
							template.Shape.Variable = shapes[i].Variable;
							template.Shape.Visible = shapes[i].Visible;
							template.Shape.Parent = shapes[i].Parent;
							foreach (KeyValuePair<string, ParamValue> pair in shapes[i].Params)
							{
								// When the previous template at the same index has the same shape
								// name, each parameter keeps the unit choice stored there; a
								// renamed or reordered template loses those choices.
								if (canv.Templates.Count > i && canv.Templates[i].Shape.Name == shapes[i].Name)
								{
									ParamValue value;
									if (canv.Templates[i].Shape.Params.TryGetValue(pair.Key, out value))
									{
										pair.Value.SelectedUnitIndex = value.SelectedUnitIndex;
									}
								}
								template.Shape.Params.Add(pair.Key, pair.Value);
							}
							// A shape counts as scalable only when both its default width and
							// height are nonzero, and only then is its default size copied to the
							// template.
							bool scalable = shapes[i].DefaultSize.Width != 0 && shapes[i].DefaultSize.Height != 0;
							if (scalable) template.Shape.DefaultSize = new Size(shapes[i].DefaultSize.Width, shapes[i].DefaultSize.Height);
							// The thumbnail is a primitive at the origin sized by the template
							// default size, compiled against the store so each template carries a
							// ready-built thumbnail.
							Primitive thumbnail = new Primitive(0, 0, template.Shape.DefaultSize.Width, template.Shape.DefaultSize.Height);
							template.Shape.Thumbnail = thumbnail;
							template.Shape.Compile(template.Shape.Thumbnail, store);
							if (scalable)
							{
								// Multiplying and then dividing by the same nonzero size returns
								// the definition's origin unchanged in integer arithmetic; e.g. 40
								// * 10 / 40 gives 10.
								template.Shape.CoordOrigin = new Point(
									template.Shape.DefaultSize.Width * shapes[i].CoordOrigin.X / template.Shape.DefaultSize.Width,
									template.Shape.DefaultSize.Height * shapes[i].CoordOrigin.Y / template.Shape.DefaultSize.Height);
							}
							else
							{
								// Otherwise the origin is the center of the default size with
								// integer division; e.g. 31 by 20 gives (15, 10).
								template.Shape.CoordOrigin = new Point(template.Shape.DefaultSize.Width / 2, template.Shape.DefaultSize.Height / 2);
							}

							tempTemplates.Add(template);
						}
					}
					canv.Templates.Clear();
					canv.Templates = tempTemplates;
					foreach (Primitive primitive in canv.Primitives)
					{
						for (int i = 0; i < canv.Templates.Count; i++)
						{
							if (primitive.TemplateId == i)
							{
								// Each primitive's values are fitted to its template's parameter
								// count: extra values are cut and missing ones appended from the
								// parameter defaults; e.g. 5 values against 3 parameters keeps the
								// first 3, while 1 value against 3 parameters appends the 2nd and
								// 3rd defaults.
								primitive.Values = primitive.Values.GetRange(0, System.Math.Min(primitive.Values.Count, canv.Templates[i].Shape.Params.Count));
								int index = 0;
								foreach (KeyValuePair<string, ParamValue> pair in canv.Templates[i].Shape.Params)
								{
									if (index++ >= primitive.Values.Count) primitive.Values.Add(new TDouble(pair.Value.ToDouble()));
								}
							}
						}
					}
				}
				else
				{
					// When the loader found no shapes, the template list is emptied; the same
					// happens below when no template is selected.
					canv.Templates.Clear();
				}
			}
			else
			{
				canv.Templates.Clear();
			}

			// Calculate primitives
			if (Terms.Length == 1 && Terms[0].Type == TermType.Undefined && Terms[0].Text != "#")
			{
				// Calculate layouts
				ParseLayout(store, out this.Layouts);

				// These hold the zoom, shift and flags handed to StartAnimation and the export
				// step once the predefined layout is handled.
				float factor, xx, yy;
				bool evaluate, print;
				List<Primitive> primitives;

				// Calculate layout
				if (canv.Primitives.Count > 0)
				{
					// Assign components
					List<Term> ImageArray = new List<Term>();
					// Each primitive contributes its terms; the mat term declares 10 * count + 2
					// arguments, i.e. count rows of 10 columns followed by the row and column
					// counts, so 3 primitives give a 3 by 10 matrix with 32 arguments.
					foreach (Primitive p in canv.Primitives)
					{
						ImageArray.AddRange(p.ToTerms(this, store));
					}
					ImageArray.Add(new Term((canv.Primitives.Count).ToString(), TermType.Undefined, 0));
					ImageArray.Add(new Term((10).ToString(), TermType.Undefined, 0));
					ImageArray.Add(new Term(Functions.Mat, TermType.Function, 10 * canv.Primitives.Count + 2));
					store.AddDefinition(Terms[0].Text, new Term[0], Entry.Create(ImageArray));
				}
				else
				{
					// With no primitives the region name is defined as 0, so the name is still
					// present in the store.
					store.AddDefinition(Terms[0].Text, new Term[0], new Entry("0"));
				}

				// Predefined layout
				// Set default values
				factor = canv.PredefinedFactor;
				// Canvas zoom and shift are the defaults, kept when no predefined layout is
				// selected or its evaluation throws.
				xx = canv.CoordShift.X;
				yy = canv.CoordShift.Y;
				evaluate = false;
				print = false;
				primitives = new List<Primitive>();
				if (!string.IsNullOrEmpty(selectedPredifinedLayout))
				{
					try
					{
						// Here the function form is tried first, the reverse of the template
						// lookup order.
						Definition definition = GetDefinitionByName(store, selectedPredifinedLayout, true, new Term[0]);
						if (definition.Result == null) definition = GetDefinitionByName(store, selectedPredifinedLayout, false, new Term[0]);
						Term funcRes = new Term(definition.Name, definition.IsFunction ? TermType.Function : TermType.Undefined, definition.Variables.Length);
						Term[] funcArray;
						if (definition.IsFunction)
						{
							// Parameters 2 to 7 of the layout function receive canvas inputs:
							// scale relative to the predefined factor, x and y shift in layout
							// units, selected shape type, moved flag and last print value;
							// parameters beyond the function's own count are not assigned.
							if (definition.Variables.Length > 1) store.AppendDefinition(definition.Variables[1].Text, (canv.CurrentLayout.Value / canv.PredefinedFactor).obj.ToTerms(), new Term[0]);
							if (definition.Variables.Length > 2) store.AppendDefinition(definition.Variables[2].Text, (canv.CurrentLayout.Value * canv.CoordShift.X / (100 * canv.Factor)).obj.ToTerms(), new Term[0]);
							if (definition.Variables.Length > 3) store.AppendDefinition(definition.Variables[3].Text, (canv.CurrentLayout.Value * canv.CoordShift.Y / (100 * canv.Factor)).obj.ToTerms(), new Term[0]);
							if (definition.Variables.Length > 4) store.AppendDefinition(definition.Variables[4].Text, new Term[0], new Entry(canv.SelectedShapeTypeId.ToString()));
							if (definition.Variables.Length > 5) store.AppendDefinition(definition.Variables[5].Text, new Term[0], new Entry(canv.IsShapeMoved() ? "1" : "0"));
							if (definition.Variables.Length > 6) store.AppendDefinition(definition.Variables[6].Text, new Term[0], new Entry(printValue.ToString()));
							// The call array passes the region's own term as first argument and
							// the function's own parameter names for the rest; a 3-parameter
							// function yields [Terms[0], p1, p2, f] with f declared with 3
							// arguments.
							funcArray = new Term[definition.Variables.Length + 1];
							int index = 0;
							funcArray[index++] = Terms[0];
							for (int i = 1; index < definition.Variables.Length; i++) funcArray[index++] = definition.Variables[i];
							funcArray[index++] = funcRes;
						}
						else
						{
							funcArray = new Term[] { funcRes };
						}
						TNumber res = Decision.NumericCalculation(funcArray, ref store);
						// Reset before reading back, so a function with no 5th parameter leaves
						// shape type 0 selected.
						canv.SelectedShapeTypeId = 0;
						// Each parameter is read back after the call; any error while reading is
						// swallowed, leaving the defaults set above.
						try
						{
							if (definition.Variables.Length > 1)
							{
								TNumber factord = Decision.NumericCalculation(GetDefinitionByName(store, definition.Variables[1].Text, false, new Term[0]).Result, store);
								// Inverts the value passed in: if the function leaves parameter 2
								// unchanged, factor comes back as canv.PredefinedFactor; e.g.
								// layout scale 100 and a returned 50 give factor 2.
								factor = (float)(canv.CurrentLayout.Value / factord).obj.ToDouble();
							}
							if (definition.Variables.Length > 2)
							{
								// Converts the returned shift back to canvas units; e.g. 5 at
								// layout scale 100 with factor 2 gives 5 / 100 * 100 * 2 = 10.
								xx = (float)(Decision.NumericCalculation(GetDefinitionByName(store, definition.Variables[2].Text, false, new Term[0]).Result, store) / canv.CurrentLayout.Value).obj.ToDouble() * 100 * factor;
							}
							if (definition.Variables.Length > 3)
							{
								yy = (float)(Decision.NumericCalculation(GetDefinitionByName(store, definition.Variables[3].Text, false, new Term[0]).Result, store) / canv.CurrentLayout.Value).obj.ToDouble() * 100 * factor;
							}
							if (definition.Variables.Length > 4)
							{
								TNumber id = Decision.NumericCalculation(GetDefinitionByName(store, definition.Variables[4].Text, false, new Term[0]).Result, store);
								canv.SelectedShapeTypeId = (long)id.obj.ToDouble();
							}
							if (definition.Variables.Length > 6)
							{
								TNumber pr = Decision.NumericCalculation(GetDefinitionByName(store, definition.Variables[6].Text, false, new Term[0]).Result, store);
								// Printing is requested only when the returned value differs from
								// the stored one; storing it means the same value does not trigger
								// another export on the next evaluation.
								print = pr != printValue;
								printValue = pr.obj.ToDouble();
							}
						}
						catch { }
						// Maps layout units to canvas units; at layout scale 50 the factor is 2,
						// so a matrix coordinate of 10 becomes 20.
						TNumber scale = (TNumber)100d / canv.CurrentLayout.Value;
						if (res.obj is TMatrix)
						{
							TMatrix matrix = (TMatrix)res;
							// Each row gives a 1-based template number, x, y, width and height, an
							// optional visibility in column 5 and an optional parameter column
							// vector in column 8.
							for (int i = 0; i < matrix.unit.GetLength(0); i++)
							{
								// Template numbers in the matrix are 1-based, so a 1 becomes
								// template index 0.
								double templateId = matrix[i, 0].obj.ToDouble() - 1;
								double x = (matrix[i, 1] * scale).obj.ToDouble();
								double y = (matrix[i, 2] * scale).obj.ToDouble();
								double w = (matrix[i, 3] * scale).obj.ToDouble();
								double h = (matrix[i, 4] * scale).obj.ToDouble();
								double visible = 1;
								if (matrix.unit.GetLength(1) > 5)
								{
									visible = matrix[i, 5].obj.ToDouble();
								}
								TNumber pvalue = null;
								if (matrix.unit.GetLength(1) > 8)
								{
									pvalue = matrix[i, 8];
								}
								RectangleF coords = canv.GetAbsoluteCoords(
									(int)templateId,
									(float)x,
									(float)y,
									(float)w,
									(float)h);
								Primitive primitive = new Primitive(coords.X, coords.Y, coords.Width, coords.Height);
								primitive.TemplateId = (int)templateId;
								primitive.Visible = visible != 0;
								if (pvalue != null && pvalue.obj is TMatrix)
								{
									primitive.Values = new List<TDouble>();
									for (int j = 0; j < ((TMatrix)pvalue.obj).unit.GetLength(0); j++)
									{
										primitive.Values.Add(((TMatrix)pvalue.obj).unit[j, 0].obj as TDouble);
									}
								}
								primitives.Add(primitive);
							}
						}
						// For a function layout the region's own definition is read back after the
						// call, so what the function left there replaces the canvas primitives of
						// the current layout.
						if (definition.IsFunction)
						{
							TNumber images = Decision.NumericCalculation(GetDefinitionByName(store, Terms[0].Text, false, new Term[0]).Result, store);
							if (images.obj is TMatrix)
							{
								TMatrix imageInfo = (TMatrix)images.obj;
								// The backward removal drops primitives on layout 0 or on the
								// current layout and keeps those on other layouts, so the rows
								// below replace only what is shown here.
								for (int i = canv.Primitives.Count - 1; i >= 0; i--)
								{
									if (canv.Primitives[i].LayoutId != 0 &&
										canv.Primitives[i].LayoutId != canv.CurrentLayout.Key) continue;
									canv.Primitives.RemoveAt(i);
								}
								// Rows must have 10 columns: template, x, y, width, height,
								// visibility, layout, unique id, parameter vector and parent id;
								// rows for another nonzero layout are skipped, while layout 0 rows
								// apply to every layout.
								for (int i = 0; i < imageInfo.unit.GetLength(0); i++)
								{
									double layoutId = imageInfo[i, 6].obj.ToDouble();
									if (layoutId != 0)
										if (layoutId != canv.CurrentLayout.Key) continue;
									double templateId = imageInfo[i, 0].obj.ToDouble() - 1;
									double x = (imageInfo[i, 1] * scale).obj.ToDouble();
									double y = (imageInfo[i, 2] * scale).obj.ToDouble();
									double w = (imageInfo[i, 3] * scale).obj.ToDouble();
									double h = (imageInfo[i, 4] * scale).obj.ToDouble();
									double visible = imageInfo[i, 5].obj.ToDouble();
									double uniqueId = imageInfo[i, 7].obj.ToDouble();
									double parentId = imageInfo[i, 9].obj.ToDouble();
									TNumber pvalue = imageInfo[i, 8];
									RectangleF coords = canv.GetAbsoluteCoords(
										(int)templateId,
										(float)x,
										(float)y,
										(float)w,
										(float)h);
									Primitive primitive = new Primitive(coords.X, coords.Y, coords.Width, coords.Height);
									primitive.TemplateId = (int)templateId;
									primitive.LayoutId = (int)layoutId;
									primitive.UniqueId = (int)uniqueId;
									if (pvalue.obj is TMatrix)
									{
										primitive.Values = new List<TDouble>();
										for (int j = 0; j < ((TMatrix)pvalue.obj).unit.GetLength(0); j++)
										{
											primitive.Values.Add(((TMatrix)pvalue.obj).unit[j, 0].obj as TDouble);
										}
									}
									else
									{
										// A row without a parameter vector gets a single zero
										// value.
										primitive.Values = new List<TDouble>(new TDouble[] { new TDouble(0d) });
									}
									primitive.ParentId = (long)parentId;
									canv.Primitives.Add(primitive);
									// Each visible row becomes the current shape in turn, so the
									// last visible row added ends up selected.
									if (visible != 0) canv.CurrentShape = primitive;
								}
							}
						}
						// Reached only when no exception was thrown above, so the animation starts
						// only after a successful layout evaluation.
						evaluate = true;
					}
					catch
					{
						ShowError(new MathException(Errors.InvalidParameters, new Term(selectedPredifinedLayout, TermType.Undefined, 0)), Term.Empty);
					}
				}
				// The predefined primitives are replaced even after a failure, which leaves them
				// empty.
				canv.PredifinedPrimitives.Clear();
				canv.PredifinedPrimitives.AddRange(primitives);

				// Prepare shapes
				List<Primitive>[] allPrimitives = new List<Primitive>[] { canv.PredifinedPrimitives, canv.Primitives };
				// Predefined primitives are prepared first, then user primitives; when a template
				// declares a variable it is defined as a 1 by 10 matrix of the primitive's terms
				// (declared 12 arguments) right before compiling, so the template's expressions
				// read this primitive's values.
				for (int p = 0; p < allPrimitives.Length; p++)
				{
					for (int i = 0; i < allPrimitives[p].Count; i++)
					{
						Primitive primitive = allPrimitives[p][i];

						ShapeTemplate thisTemplate = canv.TemplateById(primitive.TemplateId);
						if (!string.IsNullOrEmpty(thisTemplate.Shape.Variable))
						{
							List<Term> exp = primitive.ToTerms(this, store);
							exp.Add(new Term((1).ToString(), TermType.Undefined, 0));
							exp.Add(new Term((10).ToString(), TermType.Undefined, 0));
							exp.Add(new Term(Functions.Mat, TermType.Function, 12));
							store.AddDefinition(thisTemplate.Shape.Variable, exp.ToArray(), new Term[0]);
						}
						thisTemplate.Shape.Compile(primitive, store);
					}
				}
				// Start animation
				if (evaluate) canv.StartAnimation(factor, xx, yy);
				if (print)
				{
					// Export runs through the menu button only when the print value changed during
					// this evaluation.
					ClickMenuButton("modeller_exporttodxf");
				}
			}
			else
			{
				// Primitives are computed only when the region's terms are a single undefined
				// term, the name under which the shape matrix is stored; any other term list
				// reports InvalidParameters at its last term.
				ShowError(new MathException(Errors.InvalidParameters, Terms[Terms.Length - 1]), Term.Empty);
			}

			// Every path except the early error-marker return reaches the base evaluation.
			base.OnEvaluation(store);
		}

		/// <summary>
		/// Repeats the shape preparation done at the end of OnEvaluation, differing in that
		/// template variables are appended to the store instead of added.
		/// </summary>
		private void OtherActions(Store store)
		{
			List<Primitive>[] allPrimitives = new List<Primitive>[] { canv.PredifinedPrimitives, canv.Primitives };
			foreach (List<Primitive> ps in allPrimitives)
				foreach (Primitive primitive in ps)
				{
					ShapeTemplate thisTemplate = canv.TemplateById(primitive.TemplateId);
					if (!string.IsNullOrEmpty(thisTemplate.Shape.Variable))
					{
						List<Term> exp = primitive.ToTerms(this, store);
						exp.Add(new Term((1).ToString(), TermType.Undefined, 0));
						exp.Add(new Term((10).ToString(), TermType.Undefined, 0));
						exp.Add(new Term(Functions.Mat, TermType.Function, 12));
						store.AppendDefinition(thisTemplate.Shape.Variable, exp.ToArray(), new Term[0]);
					}
					thisTemplate.Shape.Compile(primitive, store);
				}
		}

		/// <summary>
		/// Calculates the 2D points mat.
		/// </summary>
		/// <param name="newIMG">Terms of points matrix.</param>
		/// <param name="store">Memory store.</param>
		/// <param name="Width">Width of 'thumbnail'.</param>
		/// <param name="Height">Height of 'thumbnail'.</param>
		/// <param name="dx">The delta X.</param>
		/// <param name="dy">The delta Y.</param>
		/// <param name="startX">The start X.</param>
		/// <param name="startY">The start Y.</param>
		/// <returns>Figure.</returns>
		public static Figure Calculate2DPointsMat(Term[] newIMG, Store store, int Width, int Height, double dx, double dy, double startX, double startY)
		{
			// Evaluates the matrix terms and builds a figure: two-column rows become points, rows
			// of three or more columns become text labels, and any other column count gives an
			// empty figure.
			Figure result = new Figure();
			try
			{
				TMatrix igm = (TMatrix)Decision.NumericCalculation(newIMG, ref store);
				// A matrix whose first element is itself a matrix is replaced by that inner
				// matrix.
				if (igm.unit[0, 0].obj is TMatrix) igm = (TMatrix)igm.unit[0, 0];

				// Calculate X and Y in array fo doubles
				result.Points = new Vertex[igm.unit.GetLength(0)];
				if (igm.unit.GetLength(1) == 2)
				{
					for (int i = igm.unit.GetLength(0) - 1; i >= 0; i--)
					{
						double x = igm.unit[i, 0].obj.ToDouble();
						double y = igm.unit[i, 1].obj.ToDouble();
						if (double.IsNaN(x) || double.IsNaN(y)) throw new MathException(Errors.OutOfRange, (Term)null);
						// Each coordinate is shifted by its start, divided by its step and offset
						// by the size; e.g. x = 5, startX = 1, dx = 2 and Width = 3 give (5 - 1) /
						// 2 - 3 = -1.
						result.Points[i] = new Vertex((x - startX) / dx - Width, (y - startY) / dy - Height);
					}
				}
				else if (igm.unit.GetLength(1) >= 3)
				{
					for (int i = igm.unit.GetLength(0) - 1; i >= 0; i--)
					{
						// Rows are scanned from the last one upward; a first cell that is neither
						// TDouble nor TFraction empties the whole figure and ends the scan.
						if (igm.unit[i, 0].obj is TDouble || igm.unit[i, 0].obj is TFraction)
						{
							VertexText vertex;
							if (igm.unit[i, 0].obj is TDouble && ((TDouble)igm.unit[i, 0].obj).isText)
							{
								vertex = new VertexText(0, 0, ((TDouble)igm.unit[i, 0].obj).Text);
							}
							else
							{
								// Numeric labels are formatted with ToString(2, 15, Standard,
								// false), then apostrophes removed, asterisks replaced by spaces
								// and braces by parentheses.
								vertex = new VertexText(0, 0, igm.unit[i, 0].obj.ToString(2, 15, FractionsType.Standard, false).Replace("'", "").Replace("*", " ").Replace("{", "(").Replace("}", ")"));
							}
							if (igm.unit.GetLength(1) >= 2)
							{
								Color color;
								if (igm.unit[i, 1].obj is TDouble && ((TDouble)igm.unit[i, 1].obj).isText)
								{
									// A text color cell is looked up by name; a numeric one is
									// taken as a packed ARGB integer by Color.FromArgb.
									color = GlobalProfile.GetColorByName(((TDouble)igm.unit[i, 1].obj).Text);
								}
								else
								{
									color = Color.FromArgb((int)igm.unit[i, 1].obj.ToDouble());
								}
								vertex.TextColor = color;
							}
							if (igm.unit.GetLength(1) >= 3)
							{
								vertex.FontHeight = (float)igm.unit[i, 2].obj.ToDouble();
								// Font heights below 1 are replaced by float.MinValue.
								if (vertex.FontHeight < 1) vertex.FontHeight = float.MinValue;
							}
							if (igm.unit.GetLength(1) >= 4)
							{
								// Column 3, when present, sets the label angle.
								vertex.Angle = (float)igm.unit[i, 3].obj.ToDouble();
							}
							result.Points[i] = vertex;
						}
						else
						{
							result.Points = new Vertex[0];
							break;
						}
					}
				}
				else
				{
					// A single-column matrix yields no points.
					result.Points = new Vertex[0];
				}
			}
			catch (MathException) { throw; }
			catch
			{
			}
			// A MathException, including the NaN case, propagates to the caller; any other failure
			// is swallowed and the figure returned as it stood when the failure occurred.
			return result;
		}

		/// <summary>
		/// Turns a template definition's answer into a list of shapes, one for each mat element of
		/// the answer.
		/// </summary>
		private List<Shape> FunctionLoader2D(Definition def, Store store)
		{
			// ErrorText is cleared at the start of each load.
			ErrorText = "";

			Term[] Ans = def.Answer;
			Term[] cts = new Term[Ans.Length];
			// Each answer term is passed to a new Term, and the calculations below work on this
			// array instead of def.Answer.
			for (int i = Ans.Length - 1; i >= 0; i--) cts[i] = new Term(Ans[i]);
			int count;
			Term[][] ctii;
			List<Shape> result;
			try
			{
				// If preprocessing or symbolic evaluation throws, cts keeps whatever it held
				// before the failing call.
				cts = Decision.Preprocessing(cts, ref store);
				cts = Decision.SymbolicCalculation(cts, ref store);
			}
			catch { }
			// An empty result returns null, which makes OnEvaluation clear the templates.
			if (cts.Length < 1) return null;
			count = 0;

			ctii = null;
			// A sys or line function at the top is split into its arguments with the last two
			// pieces not counted; any other expression is treated as a single shape candidate.
			if (cts[cts.Length - 1].Text == Functions.Sys ||
				cts[cts.Length - 1].Text == Functions.Line)
			{
				if (cts[cts.Length - 1].Type == TermType.Function)
				{
					ctii = Manager.Expression.Split(cts, cts.Length - 1);
					count = ctii.Length - 2;
				}
			}
			if (ctii == null)
			{
				ctii = new Term[][] { cts };
				count = ctii.Length;
			}
			result = new List<Shape>();
			for (int j = 0; j < count; j++)
			{
				// Only pieces ending in a mat function become shapes; all other pieces are
				// skipped.
				if (ctii[j][ctii[j].Length - 1].Text == Functions.Mat && ctii[j][ctii[j].Length - 1].Type == TermType.Function)
				{
					// Split mat pieces are name, shape body, then optional visibility, size,
					// origin, parameters and parent; the last two pieces are the matrix
					// dimensions, which is why each optional element needs cti.Length two above
					// its own index.
					Term[][] cti = Manager.Expression.Split(ctii[j], ctii[j].Length - 1);
					Shape temp = new Shape();
					temp.Name = cti[0][0].Text.Replace("\"", "");
					if (def.Variables.Length != 0) temp.Variable = def.Variables[0].Text;
					try
					{
						// The shape body is evaluated numerically when that succeeds; otherwise it
						// stays in the symbolic form.
						cti[1] = Decision.NumericCalculation(cti[1], ref store).obj.ToTerms();
					}
					catch { }
					temp.Terms = cti[1];
					double visible = 1;
					try
					{
						if (cti.Length > 4)
						{
							visible = Decision.NumericCalculation(cti[2], ref store).obj.ToDouble();
						}
					}
					catch { }
					temp.Visible = visible != 0;
					// Get default size

					double width = 0;
					double height = 0;
					if (cti.Length > 5)
					{
						// Size: a 2 by 1 matrix gives width and height, a positive scalar gives a
						// square (40 gives 40 by 40), and anything else leaves 0 by 0, which
						// OnEvaluation treats as not scalable.
						TNumber num = Decision.NumericCalculation(cti[3], ref store);
						if (num.obj is TMatrix &&
							((TMatrix)num.obj).unit.GetLength(0) == 2 &&
							((TMatrix)num.obj).unit.GetLength(1) == 1)
						{
							width = ((TMatrix)num.obj).unit[0, 0].obj.ToDouble();
							height = ((TMatrix)num.obj).unit[1, 0].obj.ToDouble();
						}
						else if (num.obj is TDouble)
						{
							float minFactor = (float)((TDouble)num.obj).ToDouble();
							if (minFactor > 0f)
							{
								width = minFactor;
								height = width;
							}
						}
					}
					// Get coords origin (center by default)

					if (cti.Length > 6)
					{
						TNumber num = Decision.NumericCalculation(cti[4], ref store);
						if (num.obj is TMatrix &&
							((TMatrix)num.obj).unit.GetLength(0) == 2 &&
							((TMatrix)num.obj).unit.GetLength(1) == 1)
						{
							double x = ((TMatrix)num.obj).unit[0, 0].obj.ToDouble();
							double y = ((TMatrix)num.obj).unit[1, 0].obj.ToDouble();
							// Origin coordinates are truncated to integers.
							temp.CoordOrigin = new Point((int)x, (int)y);
						}
					}
					// Get params

					if (cti.Length > 7)
					{
						if (cti[5][cti[5].Length - 1].Type == TermType.Function &&
							cti[5][cti[5].Length - 1].Text == Functions.Mat)
						{
							Term[][] par = Manager.Expression.Split(cti[5], cti[5].Length - 1);
							// The last piece holds the parameter matrix's column count, used as
							// stride: column 0 is the name, column 1 the default, column 2 the
							// unit factor; e.g. 2 rows of 3 columns give 8 pieces and i takes 0
							// and 3.
							int res = Convert.ToInt32(par[par.Length - 1][0].Text);
							for (int i = 0; i < par.Length - 2; i += res)
							{
								TNumber defaultValue = 0;
								if (res > 1)
								{
									defaultValue = Decision.NumericCalculation(par[i + 1], ref store);
								}
								TNumber factor = 1;
								if (res > 2)
								{
									factor = Decision.NumericCalculation(par[i + 2], ref store);
								}
								// The parameter's unit is the default value's units times the
								// factor's units; a repeated parameter name makes Add throw.
								temp.Params.Add(par[i][0].Text.Replace("\"", ""), new ParamValue(defaultValue, defaultValue.obj.Units * factor.obj.Units));
							}
						}
					}

					// Get parent ID
					if (cti.Length > 8)
					{
						// The parent id is truncated to a long.
						temp.Parent = (long)Decision.NumericCalculation(cti[6], ref store).obj.ToDouble();
					}

					// The default size is truncated to integers; a 0 in either dimension makes the
					// shape non-scalable in OnEvaluation.
					temp.DefaultSize = new Size((int)width, (int)height);
					result.Add(temp);
				}
			}
			return result;
		}

		/// <summary>
		/// Get definition by name.
		/// </summary>
		/// <param name="store">Memory.</param>
		/// <param name="varName">Name of definition.</param>
		/// <param name="isFunction">Is requested definition function.</param>
		/// <param name="defaultValue">Default value.</param>
		/// <returns>Founded definition.</returns>
		private Definition GetDefinitionByName(Store store, string varName, bool isFunction, Term[] defaultValue)
		{
			// Searches from the last entry backward, so the most recently stored definition with
			// matching name and function flag wins; with no match a new definition built from an
			// empty name and defaultValue is returned.
			Definition result = new Definition(string.Empty, defaultValue, new Term[0]);
			for (int i = store.Count - 1; i >= 0; i--)
			{
				if (store[i].IsFunction == isFunction && store[i].Name == varName)
				{
					result = store[i];
					break;
				}
			}
			return result;
		}
		#endregion

		#region Cloning
		/// <summary>
		/// Creates and returns copy of this <see cref="T:SMath.Controls.RegionBase"/> instance.
		/// </summary>
		/// <returns>The copy of this instance.</returns>
		public override RegionBase Clone()
		{
			// Cloning goes through the copy constructor, so it copies the same subset of state.
			return new ModellerRegion(this);
		}
		#endregion

		#region Serialization
		/// <summary>
		/// De-serializes the region from XML.
		/// </summary>
		/// <param name="reader">The XML reader.</param>
		/// <param name="parsingContext">File parsing context.</param>
		public override void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
		{
			// Missing attributes give null selections, which GetPossibleItemsLists turns into
			// empty strings.
			selectedTemplateName = reader.GetAttribute("templates");
			selectedPredifinedLayout = reader.GetAttribute("predifinedLayout");
			selectedDependedLayout = reader.GetAttribute("dependedLayout");
			// The canvas flags change only when present; ToXml writes them only when false, so
			// their absence keeps the canvas default.
			if (!string.IsNullOrEmpty(reader.GetAttribute("drawTemplates")))
			{
				this.DrawTemplates = Convert.ToBoolean(reader.GetAttribute("drawTemplates"));
			}
			if (!string.IsNullOrEmpty(reader.GetAttribute("drawScale")))
			{
				this.DrawScale = Convert.ToBoolean(reader.GetAttribute("drawScale"));
			}
			if (!string.IsNullOrEmpty(reader.GetAttribute("factor")))
			{
				// Both a comma and the standard decimal symbol are replaced by the system symbol
				// before parsing, so "1,5" and "1.5" parse alike under the current culture.
				canv.UserFactor = (float)Convert.ToDouble(reader.GetAttribute("factor").Replace(',', GlobalProfile.DecimalSymbolSystem).Replace(GlobalProfile.DecimalSymbolStandard, GlobalProfile.DecimalSymbolSystem));
			}
			// A shape element adds a primitive and a param element appends to the most recently
			// added primitive, so every param must follow its shape.
			while (reader.Read())
			{
				reader.MoveToContent();
				if (reader.NodeType == XmlNodeType.Element && reader.Name == "shape")
				{
					int template = 0;
					long layout = 0;
					long parent = 0;
					// The unique id is assigned only when positive, so a missing or zero uid keeps
					// the primitive's own id.
					long uniqueId = -1;
					float x = 0;
					float y = 0;
					float width = 0;
					float height = 0;
					bool selected = false;
					if (!string.IsNullOrEmpty(reader.GetAttribute("template")))
					{
						template = Convert.ToInt32(reader.GetAttribute("template"));
					}
					if (!string.IsNullOrEmpty(reader.GetAttribute("layout")))
					{
						layout = Convert.ToInt64(reader.GetAttribute("layout"));
					}
					if (!string.IsNullOrEmpty(reader.GetAttribute("parent")))
					{
						parent = Convert.ToInt64(reader.GetAttribute("parent"));
					}
					if (!string.IsNullOrEmpty(reader.GetAttribute("uid")))
					{
						uniqueId = Convert.ToInt64(reader.GetAttribute("uid"));
					}
					if (!string.IsNullOrEmpty(reader.GetAttribute("x")))
					{
						x = (float)Convert.ToDouble(reader.GetAttribute("x").Replace(',', GlobalProfile.DecimalSymbolSystem).Replace(GlobalProfile.DecimalSymbolStandard, GlobalProfile.DecimalSymbolSystem));
					}
					if (!string.IsNullOrEmpty(reader.GetAttribute("y")))
					{
						y = (float)Convert.ToDouble(reader.GetAttribute("y").Replace(',', GlobalProfile.DecimalSymbolSystem).Replace(GlobalProfile.DecimalSymbolStandard, GlobalProfile.DecimalSymbolSystem));
					}
					if (!string.IsNullOrEmpty(reader.GetAttribute("width")))
					{
						width = (float)Convert.ToDouble(reader.GetAttribute("width").Replace(',', GlobalProfile.DecimalSymbolSystem).Replace(GlobalProfile.DecimalSymbolStandard, GlobalProfile.DecimalSymbolSystem));
					}
					if (!string.IsNullOrEmpty(reader.GetAttribute("height")))
					{
						height = (float)Convert.ToDouble(reader.GetAttribute("height").Replace(',', GlobalProfile.DecimalSymbolSystem).Replace(GlobalProfile.DecimalSymbolStandard, GlobalProfile.DecimalSymbolSystem));
					}
					if (!string.IsNullOrEmpty(reader.GetAttribute("selected")))
					{
						selected = Convert.ToBoolean(reader.GetAttribute("selected"));
					}
					Primitive primitive = new Primitive(x, y, width, height);
					primitive.TemplateId = template;
					primitive.LayoutId = layout;
					primitive.ParentId = parent;
					if (uniqueId > 0) primitive.UniqueId = uniqueId;
					canv.Primitives.Add(primitive);
					if (selected) canv.CurrentShape = primitive;
				}
				else if (reader.NodeType == XmlNodeType.Element && reader.Name == "param")
				{
					if (reader.GetAttribute("type") == "text")
					{
						// Text params become text TDouble values; all others are read as floats.
						canv.Primitives[canv.Primitives.Count - 1].Values.Add(new TDouble(reader.ReadElementContentAsString()));
					}
					else
					{
						canv.Primitives[canv.Primitives.Count - 1].Values.Add(new TDouble(reader.ReadElementContentAsFloat()));
					}
				}
				else if ((reader.NodeType == XmlNodeType.EndElement || reader.IsEmptyElement) && reader.Name == "shapes")
				{
					// Reading stops at the end of the shapes element, or at an empty one, before
					// the base class continues.
					break;
				}
			}
			base.FromXml(reader, parsingContext);
		}

		/// <summary>
		/// Serializes the region to XML.
		/// </summary>
		/// <param name="writer">The XML writer.</param>
		/// <param name="parsingContext">File parsing context.</param>
		public override void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
		{
			// Empty selections are not written; FromXml then reads them back as null.
			if (!string.IsNullOrEmpty(selectedTemplateName))
			{
				writer.WriteAttributeString("templates", selectedTemplateName);
			}
			if (!string.IsNullOrEmpty(selectedPredifinedLayout))
			{
				writer.WriteAttributeString("predifinedLayout", selectedPredifinedLayout);
			}
			if (!string.IsNullOrEmpty(selectedDependedLayout))
			{
				writer.WriteAttributeString("dependedLayout", selectedDependedLayout);
			}
			// The factor is always written with the standard decimal symbol, which FromXml
			// converts back.
			writer.WriteAttributeString("factor", canv.UserFactor.ToString().Replace(GlobalProfile.DecimalSymbolSystem, GlobalProfile.DecimalSymbolStandard));
			// The default is true, so the flag is written only when false.
			if (!DrawTemplates)
			{
				writer.WriteAttributeString("drawTemplates", DrawTemplates.ToString().ToLower());
			}
			if (!DrawScale)
			{
				writer.WriteAttributeString("drawScale", DrawScale.ToString().ToLower());
			}
			writer.WriteStartElement("shapes");
			foreach (Primitive primitive in canv.Primitives)
			{
				writer.WriteStartElement("shape");
				writer.WriteAttributeString("template", primitive.TemplateId.ToString());
				// Layout and parent are omitted when 0, matching the 0 that FromXml assumes when
				// they are absent.
				if (primitive.LayoutId != 0)
				{
					writer.WriteAttributeString("layout", primitive.LayoutId.ToString());
				}
				if (primitive.ParentId != 0)
				{
					writer.WriteAttributeString("parent", primitive.ParentId.ToString());
				}
				// The unique id is always written so FromXml can restore it.
				writer.WriteAttributeString("uid", primitive.UniqueId.ToString());
				writer.WriteAttributeString("x", primitive.Bounds.X.ToString().Replace(GlobalProfile.DecimalSymbolSystem, GlobalProfile.DecimalSymbolStandard));
				writer.WriteAttributeString("y", primitive.Bounds.Y.ToString().Replace(GlobalProfile.DecimalSymbolSystem, GlobalProfile.DecimalSymbolStandard));
				writer.WriteAttributeString("width", primitive.Bounds.Width.ToString().Replace(GlobalProfile.DecimalSymbolSystem, GlobalProfile.DecimalSymbolStandard));
				writer.WriteAttributeString("height", primitive.Bounds.Height.ToString().Replace(GlobalProfile.DecimalSymbolSystem, GlobalProfile.DecimalSymbolStandard));
				// Marks the current shape so FromXml can select it again.
				if (primitive == canv.CurrentShape) writer.WriteAttributeString("selected", "true");
				if (primitive.Values.Count > 0)
				{
					foreach (TDouble value in primitive.Values)
					{
						// Numeric values are narrowed to float; text values get type="text", which
						// FromXml uses to choose how the content is read.
						if (string.IsNullOrEmpty(value.Text))
						{
							writer.WriteElementString(
								"param",
								((float)value.ToDouble()).ToString().Replace(GlobalProfile.DecimalSymbolSystem, GlobalProfile.DecimalSymbolStandard));
						}
						else
						{
							writer.WriteStartElement("param");
							writer.WriteAttributeString("type", "text");
							writer.WriteString(value.Text);
							writer.WriteEndElement();
						}
					}
				}
				writer.WriteEndElement();
			}
			// Closes the shapes element before the base class writes its part.
			writer.WriteEndElement();
			base.ToXml(writer, parsingContext);
		}
		#endregion
	}
}
