/*
 * Imports and exports SMath worksheets as Excel workbooks through NPOI, using the binary HSSF
 * model for .xls and the XSSF model for .xlsx. On open, a dialog picks the sheet and options, and
 * then each row is laid out left to right. Numbers become definitions named after their cell
 * address, formulas are rewritten into SMath syntax and paired with an evaluation region, and text
 * becomes labels, descriptions or the units of the cell to its left. On save, regions are walked
 * in document order: text is written as lines, math as name, value and units columns, and anything
 * else as a PNG picture. Import layout state (the cell grid, unit substitutions, the pending text
 * cell and the x/y cursors) lives in LoadFile locals and is passed by reference into
 * HandleDescription, so the order of calls within a row decides where each item lands.
 */
using System;
using System.Collections.Generic;
using SMath.Controls;
using SMath.Manager;
using System.IO;
using SMath.Manager.UI;
using System.Drawing;
using System.Windows.Forms;
using NPOI.SS.UserModel;
using SMath.Math.Symbolic;
using SMath.Math.Numeric;
using NPOI.HSSF.Util;
using SMath.Math.Boolean;

namespace ExcelFileType
{
    /// <summary>
    /// One instance serves every open and save, and the option fields below carry the dialog
    /// choices from one import to the next.
    /// </summary>
    public class ExcelFiles : IPlugin, IPluginHandleFileTypes, IPluginSaveFileTypes, IPluginOpenFileTypes
    {
        /// <summary>
        /// Set by Initialize and returned by FileTypesHandled; it is null until Initialize has run.
        /// </summary>
        FileType[] fileTypesHandled;
        /// <summary>
        /// No other assemblies are declared as needed, and a new empty array is returned on each
        /// read.
        /// </summary>
        public AssemblyInfo[] Dependences => new AssemblyInfo[0];
        /// <summary>
        /// Import defaults that seed the options dialog. LoadFile writes the user's choices back
        /// into them, so the next import in the same plugin instance starts from those choices.
        /// </summary>
        bool moveEquationsToCollapsedArea = true;
        bool tryToDefineUnits = false;
        bool tryToDefineVariablesDescription = false;
        bool useFirstStringAsDocTitle = true;
        /// <summary>
        /// Turns a zero-based row and column into an A1-style address, which is also the variable
        /// name each imported cell is defined under. Columns 0 to 25 give one letter. From 26 on, a
        /// leading letter letters[col / 26 - 1] is added, so column 27, row 4 gives "A" + "B" + "5"
        /// = "AB5". Two letters reach up to column 701, "ZZ".
        /// </summary>
        string IndexToAdress(int row, int col)
        {
            string[] letters = new string[] { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z" };

            string rv = string.Empty;

            if (col >= 26)
            {
                rv += letters[col / 26 - 1];
            }
            rv += letters[col % 26];
            // Rows are shown one-based, as in Excel.
            return rv + Convert.ToString(row + 1);
        }

        #region IPluginOpenFileTypes Members

        /// <summary>
        /// Picks the NPOI model from the extension alone. Any other extension is declined with
        /// false, and nothing is read from the stream.
        /// </summary>
        bool IPluginOpenFileTypes.OpenFileType(Stream stream, List<RegionsList> regionsLists, FileContext context)
        {
            if (context.Extension == ".xls")
            {
                IWorkbook book = new NPOI.HSSF.UserModel.HSSFWorkbook(stream);
                return LoadFile(book, regionsLists, context);
            }

            if (context.Extension == ".xlsx")
            {
                IWorkbook book = new NPOI.XSSF.UserModel.XSSFWorkbook(stream);
                return LoadFile(book, regionsLists, context);
            }

            return false;
        }

        /// <summary>
        /// Builds canvas regions for one chosen sheet and adds them to regionsLists as a single
        /// canvas list. It returns false only when the dialog is cancelled, and in that case
        /// regionsLists is left untouched.
        /// </summary>
        bool LoadFile(IWorkbook book, List<RegionsList> regionsLists, FileContext context)
        {
            Options o = new Options();
            // Sheet names are listed in workbook order, so the combo index equals the sheet index
            // used by GetSheetAt below; the active sheet is preselected.
            for (int i = 0; i < book.NumberOfSheets; i++)
            {
                o.cbWorksheets.Items.Add(book.GetSheetName(i));
                if (book.ActiveSheetIndex == i)
                {
                    o.cbWorksheets.SelectedIndex = o.cbWorksheets.Items.Count - 1;
                }
            }
            o.cbUnits.Checked = tryToDefineUnits;
            o.cbDescriptions.Checked = tryToDefineVariablesDescription;
            o.cbCollapsedArea.Checked = moveEquationsToCollapsedArea;
            o.cbWorksheetTitle.Checked = useFirstStringAsDocTitle;

            // Cancel returns before the option fields are written back, so the stored options stay
            // as they were.
            if (o.ShowDialog() == DialogResult.Cancel)
            {
                return false;
            }

            tryToDefineUnits = o.cbUnits.Checked;
            tryToDefineVariablesDescription = o.cbDescriptions.Checked;
            moveEquationsToCollapsedArea = o.cbCollapsedArea.Checked;
            useFirstStringAsDocTitle = o.cbWorksheetTitle.Checked;

            ISheet worksheet = book.GetSheetAt(o.cbWorksheets.SelectedIndex);

            // Grid of the math region built for each numeric or formula cell, indexed [row,
            // column], so that a text cell can find the region to its left and attach units to it.
            // Its 255 columns bound the column indexes it can record.
            MathRegion[,] m = new MathRegion[worksheet.LastRowNum + 1, 255];
            // Maps a cell address to the unit scale factor its value was multiplied by, so that
            // later formulas can divide that reference back to the number shown in Excel.
            System.Collections.Generic.Dictionary<string, string> substs = new Dictionary<string, string>();
            // Layout cursor in canvas units. x moves right within a row and is reset to 9 after
            // each row; y moves down by the tallest item of each row.
            int x = 9;
            int y = 9;
            List<RegionBase> regions = new List<RegionBase>();
            // The list is registered before it is filled; regions added later still reach the
            // caller through the same reference.
            regionsLists.Add(new RegionsList(regions, RegionsListKind.canvas));
            // In collapsed mode, this opening area marks the top of a folded block labelled
            // Equations, which will hold the formula definitions.
            if (moveEquationsToCollapsedArea)
            {
                AreaRegion area = new AreaRegion(context.SessionProfile);
                area.Top = true;
                area.Collapse(true);
                area.Size = new Size(150, GlobalProfile.ScreenFactorAccept(17));
                area.Location = new Point(x, y);
                area.Label = "Equations";
                regions.Add(area);
            }

            // postRegions receives everything that must stay visible: text, evaluations and plain
            // numbers. In collapsed mode it is a separate list that is moved below the folded
            // block at the end. Otherwise it is the canvas list itself, so both names add to the
            // same list.
            List<RegionBase> postRegions;
            if (moveEquationsToCollapsedArea)
            {
                postRegions = new List<RegionBase>();
            }
            else
            {
                postRegions = regions;
            }

            int collapsedOffset = 25; //offset from initial position up to collapse top.....
            // Rows for which GetRow returns null add no vertical space, so gaps between rows in
            // the sheet are closed up.
            for (int r = worksheet.FirstRowNum; r <= worksheet.LastRowNum; r++)
            {
                int yInc = 25; //minimum increasement of y to next equation
                // Text cell that has been read but not yet placed. It waits to become the
                // description of the next math region in the row, or is written out as plain text
                // by a forced HandleDescription call.
                ICell cellUTF = null;
                // Count of items placed in this row. HandleDescription calls pass index == 1 as
                // force, so text after the first item in a row is placed at once instead of
                // waiting.
                int index = 0;
                IRow row = worksheet.GetRow(r);
                if (row != null)
                {
                    // In NPOI, LastCellNum is one past the last cell, so the final pass finds no
                    // cell. FirstCellNum is -1 for a row without cells, which the check below
                    // skips.
                    for (int c = row.FirstCellNum; c <= row.LastCellNum; c++)
                    {
                        if (c < 0)
                        {
                            continue;
                        }


                        // Computed before the cell lookup; it names both the definition and the
                        // evaluation for this cell.
                        string address = IndexToAdress(r, c);
                        ICell cell = row.GetCell(c);
                        if (cell != null)
                        {
                            if (cell.CellType == CellType.String)
                            {
                                // Text directly to the right of a numeric or formula cell that
                                // reads as units is taken as that cell's units. "**" becomes "^"
                                // so that Excel-style powers parse, and "barg" is read as bar.
                                if (tryToDefineUnits && (r >= 0 && c > 0) && (m[r, c - 1] != null) && IsUnits(cell, context.SessionProfile))
                                {
                                    Term[] s = UnitsTerms(cell);
                                    // Height before the units change, snapped to the grid, so the
                                    // growth can be measured after PrePainter.
                                    int h2 = GlobalProfile.SnapToGrid(m[r, c - 1].Size.Height);
                                    // When the region to the left ends with the binary '='
                                    // operator, the units become its Units, and their terms are
                                    // appended after the old ones followed by a binary '@'
                                    // operator.
                                    if (m[r, c - 1].Terms[m[r, c - 1].Terms.Length - 1] == new Term("=", TermType.Operator, 2))
                                    {
                                        m[r, c - 1].Units = s;
                                        // One slot per old term, one per unit term, and one for
                                        // the operator: 3 old and 2 unit terms give 3 + 2 + 1 = 6
                                        // slots.
                                        Term[] tNew = new Term[m[r, c - 1].Terms.Length + s.Length + 1];
                                        int pos = 0;
                                        for (int ti = 0; ti < m[r, c - 1].Terms.Length; ti++)
                                        {
                                            tNew[pos] = new Term(m[r, c - 1].Terms[ti]);
                                            pos++;
                                        }
                                        for (int ti = 0; ti < s.Length; ti++)
                                        {
                                            tNew[pos] = new Term(s[ti]);
                                            pos++;
                                        }
                                        tNew[pos++] = new Term("@", TermType.Operator, 2);
                                        m[r, c - 1].Terms = tNew;
                                    }
                                    else if (m[r, c - 1].Terms[m[r, c - 1].Terms.Length - 1] == new Term(":", TermType.Operator, 2))
                                    {
                                        Term[] tNew = new Term[m[r, c - 1].Terms.Length + s.Length + 1];
                                        int pos = 0;
                                        for (int ti = 0; ti < m[r, c - 1].Terms.Length - 1; ti++)
                                        {
                                            tNew[pos] = new Term(m[r, c - 1].Terms[ti]);
                                            pos++;
                                        }
                                        for (int ti = 0; ti < s.Length; ti++)
                                        {
                                            tNew[pos] = new Term(s[ti]);
                                            pos++;
                                        }
                                        tNew[pos++] = new Term("*", TermType.Operator, 2);
                                        tNew[pos++] = new Term(":", TermType.Operator, 2);
                                        m[r, c - 1].Terms = tNew;

                                        // The unit expression is evaluated on its own and its
                                        // units are set to one, leaving only its magnitude in base
                                        // units. If mm evaluates to 0.001, substs maps this
                                        // address to "0.001". A formula using a cell holding 5 mm
                                        // then reads it as address/0.001, which gives the
                                        // magnitude 5 again.
                                        SMath.Math.Store store2 = new SMath.Math.Store(new SMath.Math.EvaluationContext(context.SessionProfile));
                                        SMath.Math.Numeric.TNumber tnTemp = SMath.Math.Computation.NumericCalculation(s, ref store2);
                                        tnTemp.obj.Units = Constants.One;
                                        string sUnits = tnTemp.obj.ToString();
                                        // A factor that spans more than one term is wrapped in
                                        // parentheses so the division applies to all of it.
                                        if (tnTemp.obj.ToTerms().Length > 1)
                                        {
                                            sUnits = "(" + sUnits + ")";
                                        }

                                        substs.Add(IndexToAdress(r, c - 1), sUnits);
                                    }
                                    // The region is re-measured after its terms change. Every
                                    // region placed after it in postRegions is moved down by the
                                    // height it gained, and the row grows by the same amount.
                                    m[r, c - 1].PrePainter();
                                    h2 = GlobalProfile.SnapToGrid(m[r, c - 1].Size.Height) - h2;
                                    for (int pp=postRegions.IndexOf(m[r, c - 1]) + 1; pp < postRegions.Count; pp++)
                                    {
                                        postRegions[pp].Location = new Point(postRegions[pp].Location.X, postRegions[pp].Location.Y+h2);
                                    }
                                    yInc += h2;
                                }
                                else
                                {
                                    // The first text cell not taken as units, in any row, becomes
                                    // the worksheet title under the ENG metadata key, unless that
                                    // key is already present.
                                    if (useFirstStringAsDocTitle && 
                                        !context.MetaData.ContainsKey("ENG"))
                                    {
                                        WorksheetInfo tisheetInfo = new WorksheetInfo("ENG");
                                        tisheetInfo.Title = cell.StringCellValue;
                                        context.MetaData.Add("ENG", tisheetInfo);
                                    }

                                    // Any text still pending is flushed as plain text first, so
                                    // two text cells never merge. This cell then becomes pending,
                                    // and it is placed right away unless descriptions are enabled
                                    // and index is not 1.
                                    HandleDescription(context.SessionProfile, null, postRegions, ref cellUTF, ref x, y, ref yInc, true);
                                    cellUTF = cell;
                                    HandleDescription(context.SessionProfile, null, postRegions, ref cellUTF, ref x, y, ref yInc, index==1);
                                    index++;
                                }
                            }
                            else if (cell.CellType == CellType.Numeric || cell.CellType == CellType.Formula)
                            {
                                // Each numeric or formula cell becomes a definition named after
                                // its address.
                                MathRegion region = new MathRegion(context.SessionProfile);
                                bool isFormula = cell.CellType == CellType.Formula;
                                if (isFormula)
                                {
                                    // Excel function names are mapped by plain text replacement,
                                    // RADIANS( becomes 'deg*(, and '$' is removed so that absolute
                                    // references read as plain addresses.
                                    string value = cell.CellFormula;
                                    value = value.Replace("PI()", "π");
                                    value = value.Replace("SIN(", "sin(");
                                    value = value.Replace("COS(", "cos(");
                                    value = value.Replace("SQRT(", "sqrt(");
                                    value = value.Replace("SUM(", "sum(");
                                    value = value.Replace("ROUND(", "round(");
                                    value = value.Replace("RADIANS(", "'deg*(");
                                    value = value.Replace("$", "");
                                    // A same-column range such as A1:A3 is replaced by a
                                    // Functions.Mat call listing A1, A2 and A3, then 1 and the
                                    // count 3, joined by the current argument separator. This runs
                                    // after '$' removal, so $A$1:$A$3 matches too.
                                    value = new System.Text.RegularExpressions.Regex(@"(?<startLetters>[A-Z]+)(?<startDigits>[0-9]+)\:(?<endLetters>[A-Z]+)(?<endDigits>[0-9]+)").
                                                Replace(value,
                                                    delegate(System.Text.RegularExpressions.Match match)
                                                    {
                                                        string startLetters = match.Groups["startLetters"].Value;
                                                        string endLetters = match.Groups["endLetters"].Value;
                                                        int startDigits = Convert.ToInt32(match.Groups["startDigits"].Value);
                                                        int endDigits = Convert.ToInt32(match.Groups["endDigits"].Value);


                                                        string vector = string.Empty;
                                                        int n = 0;
                                                        if (startLetters == endLetters)
                                                        {
                                                            for (int i = startDigits; i <= endDigits; i++)
                                                            {
                                                                if (i > startDigits)
                                                                {
                                                                    vector += GlobalParams.ArgumentsSeparator.ToString();
                                                                }
                                                                vector += startLetters + i.ToString();

                                                                n++;
                                                            }

                                                        }


                                                        return Functions.Mat + "(" + vector + GlobalParams.ArgumentsSeparator.ToString() + "1" + GlobalParams.ArgumentsSeparator.ToString() + n.ToString() + ")";


                                                    }
                                                );


                                    // References to cells that received units are divided by that
                                    // cell's factor. The \b boundaries keep A1 from matching
                                    // inside A10 or AA1. A factor of "1" would change nothing and
                                    // is skipped. Only cells already scanned (to the left or
                                    // above) can have entries here.
                                    foreach (KeyValuePair<string, string> pair in substs)
                                    {
                                        if (pair.Value != "1")
                                        {
                                            value = new System.Text.RegularExpressions.Regex(@"\b" + pair.Key + @"\b").
                                                Replace(value,
                                                    delegate(System.Text.RegularExpressions.Match match)
                                                    {
                                                        return pair.Key + "/" + pair.Value;
                                                    }
                                                );
                                        }
                                    }
                                    // The formula becomes a definition, for example C3:A3+B3.
                                    value = address + ":" + value;
                                    region.OnCommandSend(TermsConverter.ToTerms(value));
                                }
                                else
                                {
                                    // ToString follows the current culture, so both ',' and '.'
                                    // are mapped to SMath's decimal symbol. 2.5 therefore comes
                                    // out with the same separator under either culture.
                                    string value = address + ":" + cell.NumericCellValue.ToString().
                                        Replace(',', GlobalParams.DecimalSymbol).
                                        Replace('.', GlobalParams.DecimalSymbol);
                                    region.OnCommandSend(TermsConverter.ToTerms(value));
                                }

                                // Font, colours and border are copied before the region is placed,
                                // since they change its measured size.
                                SetPropertiesToRegion(cell, region);

                                if (isFormula)
                                {
                                    // A formula gets a second region that evaluates its address
                                    // numerically. This region is the visible result and takes any
                                    // pending text as its description.
                                    SMath.Controls.MathRegion regionUnits = new MathRegion(context.SessionProfile);
                                    HandleDescription(context.SessionProfile, regionUnits, postRegions, ref cellUTF, ref x, y, ref yInc, index == 1);
                                    // In collapsed mode, the definition goes into the folded
                                    // block, stacked at the left grid column from collapsedOffset.
                                    // Otherwise it sits inline, and the cursor moves past it with
                                    // a 27-unit gap.
                                    if(moveEquationsToCollapsedArea)
                                    {
                                        region.Location = new Point(GlobalProfile.CanvasGridSize, collapsedOffset);
                                        collapsedOffset += GlobalProfile.SnapToGrid(region.Size.Height);
                                    }
                                    else
                                    {
                                        region.Location = new Point(x, y);
                                        x += GlobalProfile.SnapToGrid(region.Size.Width) + 27;
                                        yInc = GlobalProfile.SnapToGrid(Math.Max(yInc, region.Size.Height));
                                    }
                                    // The definition is always added to the canvas list and never
                                    // to postRegions, so it is not shifted below the block at the
                                    // end.
                                    regions.Add(region);

                                    regionUnits.OnCommandSend(TermsConverter.ToTerms(address + "=#"));
                                    regionUnits.Optimization = OptimizationType.Numeric;
                                    SetPropertiesToRegion(cell, regionUnits);
                                    regionUnits.Location = new Point(x, y);
                                    postRegions.Add(regionUnits);

                                    index++;
                                    // Stored in the grid so that a units cell to the right
                                    // attaches to the evaluation rather than to the definition.
                                    m[r, c] = regionUnits;

                                    // An evaluation is followed by an 81-unit gap, wider than the
                                    // 36 used after a plain number or text.
                                    x += GlobalProfile.SnapToGrid(regionUnits.Size.Width) + 81;
                                    yInc = GlobalProfile.SnapToGrid(Math.Max(yInc, regionUnits.Size.Height));
                                }
                                else
                                {
                                    // For a plain number, the definition itself is visible, takes
                                    // any pending description, and is the grid entry for units.
                                    HandleDescription(context.SessionProfile, region, postRegions, ref cellUTF, ref x, y, ref yInc, index == 1);
                                    region.Location = new Point(x, y);
                                    postRegions.Add(region);
                                    index++;
                                    m[r, c] = region;
                                    x += GlobalProfile.SnapToGrid(region.Size.Width) + 36;
                                    yInc = GlobalProfile.SnapToGrid(Math.Max(yInc, region.Size.Height));
                                }
                            }
                        }
                    }
                    // Text left pending at the end of the row is placed as plain text, and then
                    // the cursor moves down by the row's height.
                    HandleDescription(context.SessionProfile, null, postRegions, ref cellUTF, ref x, y, ref yInc, true);
                    y += yInc;
                    x = 9;
                }
            }

            // A closing area is added just under the last stacked definition. Every visible region
            // is then pushed down by the block's height plus two grid cells, so the visible
            // content starts below the folded block.
            if (moveEquationsToCollapsedArea)
            {
                AreaRegion area = new AreaRegion(context.SessionProfile);
                area.Size = new Size(150, GlobalProfile.ScreenFactorAccept(17));
                area.Location = new Point(x, collapsedOffset);
                regions.Add(area);

                collapsedOffset += 2*GlobalProfile.CanvasGridSize;

                for (int i=0; i<postRegions.Count; i++)
                {
                    postRegions[i].Location = new Point(postRegions[i].Location.X, postRegions[i].Location.Y + collapsedOffset);
                    regions.Add(postRegions[i]);
                }
            }

            regions.Sort(); //this allows to place assignment regions in proper order

            return true;
        }

        /// <summary>
        /// Whether the text cell reads and evaluates as a unit expression, as units taken from it
        /// are; a label or note does not, and stays text.
        /// </summary>
        bool IsUnits(ICell cell, SessionProfile sessionProfile)
        {
            // Any exception thrown while the terms are built or evaluated is caught and means the
            // text is not units.
            try
            {
                SMath.Math.Store store = new SMath.Math.Store(new SMath.Math.EvaluationContext(sessionProfile));
                SMath.Math.Computation.NumericCalculation(UnitsTerms(cell), ref store);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The text cell read as a unit expression, with spaces taken out, "**" as "^" and "barg"
        /// as bar.
        /// </summary>
        Term[] UnitsTerms(ICell cell)
        {
            return TermsConverter.ToTerms(cell.StringCellValue.Replace(" ", "").Replace("**", "^").Replace("barg", "bar"));
        }

        /// <summary>
        /// Consumes the pending text cell, either by attaching it as the description of a math
        /// region or by writing it as a TextRegion at the cursor. Setting cell to null marks it
        /// consumed and clears the caller's variable through ref. With descriptions enabled and
        /// force false, a null region leaves the cell pending for the next math region.
        /// </summary>
        void HandleDescription(SessionProfile sessionProfile, RegionBase region, List<RegionBase>postCtrls, ref ICell cell, ref int x, int y, ref int yInc, bool force)
        {
            if (cell == null)
            {
                return;
            }
            
            if (region != null && region is MathRegion)
            {
                MathRegion m = (MathRegion)region;
                m.CreateDescription();
                m.Description.SetTranslationValue(cell.StringCellValue);
                m.Description.SetCurrentValue();
                m.DescriptionLocation = ElementPosition.Right;
                m.ShowDescription = true;
                // Re-measured so that the caller's width-based x advance includes the description
                // on the right.
                m.PrePainter();
                cell = null;
            }
            else
            {
                if (!tryToDefineVariablesDescription || force)
                {
                    // The text is set for the current three-letter language and made current
                    // before it is measured for x and yInc.
                    TextRegion descRegion = new TextRegion(sessionProfile);
                    ((RegionTranslatable)descRegion).SetTranslationValue(cell.StringCellValue, GlobalParams.CurLang3Letter);
                    SetPropertiesToRegion(cell, descRegion);
                    descRegion.Location = new Point(x, y);
                    postCtrls.Add(descRegion);
                    descRegion.SetCurrentValue();
                    // The cursor moves past the text with a 36-unit gap, and the row height
                    // becomes the taller of yInc and the text.
                    x = x + GlobalProfile.SnapToGrid(descRegion.Size.Width) + 36;
                    yInc = GlobalProfile.SnapToGrid(Math.Max(yInc, descRegion.Size.Height));
                    cell = null;
                }
            }
        }

        /// <summary>
        /// Copies a cell's look onto a region. A border is set only when all four sides are
        /// bordered; then font size, style, text colour and fill are copied for the workbook's
        /// format.
        /// </summary>
        void SetPropertiesToRegion(ICell cell, RegionBase region)
        {
            region.Border = 
                cell.CellStyle.BorderTop != NPOI.SS.UserModel.BorderStyle.None 
                && cell.CellStyle.BorderRight != NPOI.SS.UserModel.BorderStyle.None
                && cell.CellStyle.BorderBottom != NPOI.SS.UserModel.BorderStyle.None
                && cell.CellStyle.BorderLeft != NPOI.SS.UserModel.BorderStyle.None;
            if (cell.Sheet.Workbook is NPOI.XSSF.UserModel.XSSFWorkbook)
            {
                NPOI.XSSF.UserModel.XSSFCellStyle style = (NPOI.XSSF.UserModel.XSSFCellStyle)cell.CellStyle;
                region.FontHeight = style.GetFont().FontHeightInPoints;
                if (region is IRegionFormatable)
                {
                    ((IRegionFormatable)region).Bold = style.GetFont().IsBold;
                    ((IRegionFormatable)region).Italic = style.GetFont().IsItalic;
                    ((IRegionFormatable)region).Underline = style.GetFont().Underline != 0;
                }

                NPOI.XSSF.UserModel.XSSFColor xssfColor = style.GetFont().GetXSSFColor();
                if (xssfColor != null)
                {
                    byte[] t = xssfColor.GetRgb();
                    // Pure white text is not copied, leaving the region's own text colour in
                    // place.
                    if ((byte)t[0] != 255 || (byte)t[1] != 255 || (byte)t[2] != 255)
                    {
                        region.TextColor = Color.FromArgb((byte)t[0], (byte)t[1], (byte)t[2]);
                    }
                }
                // Any fill pattern other than none copies only the foreground colour; the pattern
                // itself is not kept.
                if (style.FillPattern != FillPattern.NoFill)
                {
                    byte[] t = style.FillForegroundXSSFColor.GetRgb();
                    region.BackColor = Color.FromArgb((byte)t[0], (byte)t[1], (byte)t[2]);
                }
            }
            else if (cell.Sheet.Workbook is NPOI.HSSF.UserModel.HSSFWorkbook)
            {
                NPOI.HSSF.UserModel.HSSFCellStyle style = (NPOI.HSSF.UserModel.HSSFCellStyle)cell.CellStyle;
                // HSSF fonts and colours are stored by index in the workbook, so they are looked
                // up through it.
                NPOI.HSSF.UserModel.HSSFFont font = (NPOI.HSSF.UserModel.HSSFFont)style.GetFont(cell.Sheet.Workbook);
                HSSFColor hssfColor = font.GetHSSFColor((NPOI.HSSF.UserModel.HSSFWorkbook)cell.Sheet.Workbook);

                if (hssfColor != null)
                {
                    byte[] t = hssfColor.GetTriplet();

                    region.TextColor = Color.FromArgb((byte)t[0], (byte)t[1], (byte)t[2]);
                }

                region.FontHeight = font.FontHeightInPoints;
                if (region is IRegionFormatable)
                {
                    ((IRegionFormatable)region).Italic = font.IsItalic;
                    ((IRegionFormatable)region).Bold = font.IsBold;
                    ((IRegionFormatable)region).Underline = font.Underline != 0;
                }

                if (style.FillPattern != FillPattern.NoFill)
                {
                    byte[] t = ((HSSFColor)style.FillForegroundColorColor).GetTriplet();
                    region.BackColor = Color.FromArgb((byte)t[0], (byte)t[1], (byte)t[2]);
                }
            }

            // Re-measured after the font changes, since the importer uses Size right after this
            // call.
            region.PrePainter();
        }

        #endregion

        #region IPluginSaveFileTypes Members

        /// <summary>
        /// Starts an empty workbook of the model matching the extension. Other extensions are
        /// declined, and nothing is written.
        /// </summary>
        bool IPluginSaveFileTypes.SaveFileType(Stream stream, RegionsManager manager, FileContext context)
        {
            if (context.Extension == ".xls") //Excel 97-03
            {
                IWorkbook book = new NPOI.HSSF.UserModel.HSSFWorkbook();
                return SaveFile(book, stream, manager, context);
            }

            if (context.Extension == ".xlsx") //Excel new
            {
                IWorkbook book = new NPOI.XSSF.UserModel.XSSFWorkbook();
                return SaveFile(book, stream, manager, context);
            }

            return false;
        }

        /// <summary>
        /// Fallback split of a region's terms at the first ':' operator: the left side becomes
        /// title and the right side value. Without ':', the whole region becomes title and value is
        /// left unchanged. Braces become parentheses, apostrophes are dropped, and '*' in the title
        /// becomes a space. Any exception is swallowed, leaving title and value as they were.
        /// </summary>
        void SplitToComponents(MathRegion region, ref string title, ref string value)
        {
            try
            {
                Term[] left = null;
                Term[][] res = null;
                int ind = Expression.IndexOf(region.Terms, new Term[] { new Term(":", TermType.Operator, 2) });
                if (ind != -1)
                {
                    res = Expression.Split(region.Terms, ind);
                    if (res != null && res.Length > 1)
                    {
                        left = res[0];
                        value = TermsConverter.ToString(res[1]).Replace("{", "(").Replace("}", ")").Replace("'", "");
                    }
                }
                else
                {
                    left = region.Terms;
                }

                if (left != null)
                {
                    title = TermsConverter.ToString(left).Replace("*", " ").Replace("{", "(").Replace("}", ")").Replace("'", "");
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes all visible regions to one sheet in document order, with row k advancing and
        /// column j fixed at 0. Returns true once the workbook has been written.
        /// </summary>
        bool SaveFile(IWorkbook book, Stream stream, RegionsManager manager, FileContext context)
        {
            ISheet sheet = book.CreateSheet("Worksheet #1");
            IDrawing drawing = sheet.CreateDrawingPatriarch();

            int k = 0, j = 0;
            RegionBase prev = null;
            RegionsEnumerator dc = manager.Content;
            // Hidden regions are skipped.
            dc.FilterInvisible = true;

            while (dc.MoveNext())
            {
                if (dc.Current is IRegionFormatable)
                {
                    // A blank row separates a text block from a preceding non-text region.
                    if (prev != null && !(prev is IRegionFormatable))
                    {
                        sheet.CreateRow(k++);
                    }

                    // Each line of text becomes its own row. Because carriage return and line feed
                    // are split separately, a break made of both yields an empty entry between
                    // them, which is written as an empty row.
                    string[] ss = dc.Current.ToString().Split(new char[] { '\n', '\r' });
                    foreach (string s in ss)
                    {
                        ICell cell = sheet.CreateRow(k).CreateCell(j);
                        cell.SetCellValue(s);
                        SetPropertiesToCell(cell, dc.Current, false);
                        k++;
                    }
                }
                else if (dc.Current is MathRegion)
                {
                    // A math region fills one row: name in column j, value in j + 1 and units in j
                    // + 2.
                    IRow row = sheet.CreateRow(k);
                    MathRegion mr = dc.Current as MathRegion;

                    string value = string.Empty;

                    bool option = true;
                    // Each region starts with no name, value or units, so a region that fails to
                    // split writes only what the fallback finds, never an earlier region's values.
                    MItem desc = Constants.One;
                    string name = null;
                    TNumber numValue = default(TNumber);
                    bool comment = false;
                    // The region's own split is tried first. When it returns false, the term-based
                    // fallback fills name and value.
                    if (!mr.SplitToComponents(ref option, ref desc, ref name, ref numValue, ref comment))
                    {
                        SplitToComponents(mr, ref name, ref value);
                    }

                    if (!string.IsNullOrEmpty(name))
                    {
                        ICell cell = row.CreateCell(j);
                        cell.SetCellValue(name.Replace(GlobalParams.DecimalSymbol, GlobalProfile.DecimalSymbolStandard));
                        SetPropertiesToCell(cell, mr, true);
                    }
                    // A numeric result overrides any value from the fallback. It is written
                    // without its units, which go to the third column instead.
                    if (numValue != null)
                    {
                        numValue.obj.Units = Constants.One;
                        value = numValue.obj.ToString().Replace("{", "(").Replace("}", ")").Replace("'", "");
                    }

                    if (!string.IsNullOrEmpty(value))
                    {
                        ICell cell = row.CreateCell(j + 1);
                        double df;
                        // The value is parsed after swapping SMath's decimal symbol for the system
                        // one, so a plain number becomes a numeric cell. Anything that does not
                        // parse is written as text with the standard decimal symbol.
                        if (double.TryParse(value.Replace(GlobalParams.DecimalSymbol, GlobalProfile.DecimalSymbolSystem), out df))
                        {
                            cell.SetCellValue(df);
                            cell.SetCellType(CellType.Numeric);
                            SetPropertiesToCell(cell, mr, false);
                        }
                        else
                        {
                            cell.SetCellValue(value.Replace(GlobalParams.DecimalSymbol, GlobalProfile.DecimalSymbolStandard));
                            cell.SetCellType(CellType.String);
                            SetPropertiesToCell(cell, mr, true);
                        }
                    }

                    // Units are written only when they differ from one.
                    if (desc != Constants.One)
                    {
                        ICell cell = row.CreateCell(j + 2);

                        string str = desc.ToString().Replace(GlobalParams.DecimalSymbol, GlobalProfile.DecimalSymbolStandard).Replace("{", "(").Replace("}", ")").Replace("'", "");
                        cell.SetCellValue(str);

                        SetPropertiesToCell(cell, mr, true);
                    }

                    k++;
                }
                else if (!(dc.Current is AreaRegion))
                {
                    // Other regions are drawn to a bitmap and embedded as a PNG, reserving rows at
                    // 18 pixels per row. An image 40 px high reserves ceil(40 / 18) + 1 = 4 rows,
                    // and k then moves past all of them. Areas are skipped entirely.
                    int rowCorrection = 18;


                    using (Bitmap image = dc.Current.DrawToBitmap(Color.White, false).Unwrap<Bitmap>())
                    {
                        int hh = (int)Math.Ceiling(image.Height / (double)rowCorrection) + 1;
                        for (int i = 0; i < hh; i++)
                        {
                            IRow row = sheet.CreateRow(k);
                            ICell cell = row.CreateCell(j);
                        }

                        IClientAnchor anchor = null;
                        if (book is NPOI.HSSF.UserModel.HSSFWorkbook)
                        {
                            // Anchored from column 0 at row k to column 2 at row k + hh. Resize
                            // then sets the picture to its own image size, and MoveDontResize
                            // keeps it from stretching with the cells.
                            anchor = new NPOI.HSSF.UserModel.HSSFClientAnchor(0, 0, 0, 0, 0, k, 2, k + hh);
                        }
                        else if (book is NPOI.XSSF.UserModel.XSSFWorkbook)
                        {
                            anchor = new NPOI.XSSF.UserModel.XSSFClientAnchor(0, 0, 0, 0, 0, k, 2, k + hh);
                        }
                        anchor.AnchorType = AnchorType.MoveDontResize;
                        using (MemoryStream ms = new MemoryStream())
                        {
                            image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            IPicture picture = drawing.CreatePicture(anchor, book.AddPicture(ms.ToArray(), NPOI.SS.UserModel.PictureType.PNG));
                            picture.Resize();
                        }
                        k += hh;
                    }
                }
                prev = dc.Current;
            }

            // Excel is told to recalculate formulas when the file is opened.
            sheet.ForceFormulaRecalculation = true;
            book.Write(stream);
            return true;
        }

        /// <summary>
        /// Creates a new font and cell style for each cell from the region's font, size, border and
        /// colours. Black text and a white background are the defaults, and a white background
        /// clears the fill. When isName is set, the cell's text is also rewritten as rich text with
        /// subscripts.
        /// </summary>
        void SetPropertiesToCell(ICell cell, RegionBase region, bool isName)
        {
            IWorkbook wb = cell.Sheet.Workbook;

            IFont font = wb.CreateFont();
            font.FontName = region.Font.Name;
            font.FontHeightInPoints = (short)region.FontHeight;

            ICellStyle style = wb.CreateCellStyle();
            style.SetFont(font);
            style.FillPattern = FillPattern.SolidForeground;

            // Thin on all four sides when the region has a border, otherwise none.
            style.BorderTop = style.BorderRight = style.BorderBottom = style.BorderLeft =
                region.Border ? NPOI.SS.UserModel.BorderStyle.Thin : NPOI.SS.UserModel.BorderStyle.None;

            if (wb is NPOI.XSSF.UserModel.XSSFWorkbook) //.xslx
            {
                NPOI.XSSF.UserModel.XSSFColor col = new NPOI.XSSF.UserModel.XSSFColor(Color.Black);
                // Any non-black text colour replaces the black default.
                if (region.TextColor.R != 0 || region.TextColor.G != 0 || region.TextColor.B != 0)
                {
                    col = new NPOI.XSSF.UserModel.XSSFColor(region.TextColor);
                }
                ((NPOI.XSSF.UserModel.XSSFFont)font).SetColor(col);
                if (region.BackColor.R != 255 || region.BackColor.G != 255 || region.BackColor.B != 255)
                {
                    col = new NPOI.XSSF.UserModel.XSSFColor(region.BackColor);
                    ((NPOI.XSSF.UserModel.XSSFCellStyle)style).SetFillForegroundColor(col);
                }
                else
                {
                    style.FillPattern = FillPattern.NoFill;
                }

                if (isName)
                {
                    Dictionary<int, int> ranges;
                    string newName = FormatMathExpression(wb, cell, font, out ranges);

                    NPOI.XSSF.UserModel.XSSFFont subscriptFont = (NPOI.XSSF.UserModel.XSSFFont)wb.CreateFont();
                    subscriptFont.FontHeightInPoints = 7;
                    NPOI.XSSF.UserModel.XSSFRichTextString s = new NPOI.XSSF.UserModel.XSSFRichTextString(newName);
                    s.ApplyFont(0, newName.Length, font);
                    foreach (KeyValuePair<int, int> range in ranges)
                    {
                        s.ApplyFont(range.Key, range.Value, subscriptFont);
                    }

                    cell.SetCellValue(s);
                }
            }
            else if (wb is NPOI.HSSF.UserModel.HSSFWorkbook) //.xls
            {
                // The .xls palette holds indexed colours only, so each colour is replaced by the
                // nearest palette entry.
                NPOI.HSSF.UserModel.HSSFPalette palette = ((NPOI.HSSF.UserModel.HSSFWorkbook)wb).GetCustomPalette();
                HSSFColor col = palette.FindColor(0, 0, 0);

                if (region.TextColor.R != 0 || region.TextColor.G != 0 || region.TextColor.B != 0)
                {
                    col = palette.FindSimilarColor(region.TextColor.R, region.TextColor.G, region.TextColor.B);
                }
                ((NPOI.HSSF.UserModel.HSSFFont)font).Color = col.Indexed;

                if (region.BackColor.R != 255 || region.BackColor.G != 255 || region.BackColor.B != 255)
                {
                    col = palette.FindSimilarColor(region.BackColor.R, region.BackColor.G, region.BackColor.B);
                    ((NPOI.HSSF.UserModel.HSSFCellStyle)style).FillForegroundColor = col.Indexed;
                }
                else
                {
                    style.FillPattern = FillPattern.NoFill;
                }

                if (isName)
                {
                    Dictionary<int, int> ranges;
                    string newName = FormatMathExpression(wb, cell, font, out ranges);

                    IFont subscriptFont = wb.CreateFont();
                    subscriptFont.FontHeightInPoints = 7;
                    NPOI.HSSF.UserModel.HSSFRichTextString s = new NPOI.HSSF.UserModel.HSSFRichTextString(newName);
                    s.ApplyFont(0, newName.Length, font);
                    foreach (KeyValuePair<int, int> range in ranges)
                    {
                        s.ApplyFont(range.Key, range.Value, subscriptFont);
                    }

                    cell.SetCellValue(s);
                }

                // Numeric cells show two decimals in .xls; the .xlsx branch sets no number format.
                if (cell.CellType == CellType.Numeric)
                {
                    style.DataFormat = NPOI.HSSF.UserModel.HSSFDataFormat.GetBuiltinFormat("0.00");
                }

                // Bold, italic and underline are copied only in the .xls branch.
                if (region is IRegionFormatable)
                {
                    ((NPOI.HSSF.UserModel.HSSFFont)font).IsItalic = ((IRegionFormatable)region).Italic;
                    ((NPOI.HSSF.UserModel.HSSFFont)font).IsBold = ((IRegionFormatable)region).Bold;
                    ((NPOI.HSSF.UserModel.HSSFFont)font).Underline = ((IRegionFormatable)region).Underline ? FontUnderlineType.Single : FontUnderlineType.None;
                }
            }

            // The style is assigned last, after the font and fill are final.
            cell.CellStyle = style;
            region.PrePainter();
        }

        /// <summary>
        /// Finds names whose subscript is marked by the standard decimal symbol, removes that
        /// symbol, and returns the shortened text. ranges maps each subscript's start to one past
        /// its end in the new text. Matches refer to the original string, so k, the count of
        /// symbols removed so far, shifts each position left. With '.', "v.max + a.1" gives ranges
        /// 1 to 4 and 8 to 9, and returns "vmax + a1".
        /// </summary>
        string FormatMathExpression(IWorkbook book, ICell cell, IFont font, out Dictionary<int, int> ranges)
        {
            int k = 0;
            string s = cell.StringCellValue;
            ranges = new Dictionary<int, int>();

            for (System.Text.RegularExpressions.Match m = new System.Text.RegularExpressions.Regex(@"([a-zα-ωа-я_][a-zα-ωа-я0-9_]*)[\" + GlobalProfile.DecimalSymbolStandard.ToString() + @"]([a-zα-ωа-я0-9_\.\(\)]+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase).Match(s);
                m.Success;
                m = m.NextMatch())
            {
                int length = m.Index + m.Length;
                int index = m.Index + m.Value.IndexOf(GlobalProfile.DecimalSymbolStandard);
                ranges.Add(index - k, length - k - 1);

                s = s.Remove(index - k, 1);

                k++;
            }

            return s;

        }
        #endregion

        #region IPlugin Members

        /// <summary>
        /// Registers .xls and .xlsx as both importable and exportable; FileTypesHandled returns
        /// this array.
        /// </summary>
        void IPlugin.Initialize()
        {
            fileTypesHandled = new FileType[] { new FileType("Excel files", new string[] { ".xls" }, FileBehavior.Import | FileBehavior.Export),
                new FileType("Excel Open XML Format files", new string[] { ".xlsx" }, FileBehavior.Import | FileBehavior.Export)};
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Nothing is held that needs releasing.
        /// </summary>
        void IDisposable.Dispose()
        {
        }

        #endregion
        #region IPluginHandleFileTypes Members

        FileType[] IPluginHandleFileTypes.FileTypesHandled
        {
            get { return fileTypesHandled; }
        }

        #endregion


    }
}
