/*
 * Registers the "modeller" custom region with the host. It reports the region type, creates new
 * ModellerRegion instances from the insert menu, and builds the region's context menu. The context
 * menu toggles drawing flags and selects one template, predefined layout or dependent layout name,
 * which it stores on the region before requesting re-evaluation. ExportToDxf walks the canvas
 * primitives, maps each figure's normalized points back into canvas units, and writes text and
 * polyline entities into a DXF document saved to the dialog path. Initialize must run before
 * DragAndDropFileTypes is read, because until then the backing field is null.
 */
using System;
using System.Collections.Generic;
using SMath.Manager;
using netDxf;
using System.Drawing;

namespace SMath.Controls
{
    internal class DrawingPanelImpl : IPluginCustomRegion
    {
        /// <summary>
        /// No other assemblies are declared as dependencies, and a new empty array is created on
        /// every read.
        /// </summary>
        AssemblyInfo[] IPlugin.Dependences => new AssemblyInfo[0];

        string IPluginCustomRegion.TagName
        {
            get { return "modeller"; }
        }

        Type IPluginCustomRegion.RegionType
        {
            get { return typeof(ModellerRegion); }
        }

        RegionBase IPluginCustomRegion.CreateNew(SessionProfile sessionProfile)
        {
            return new ModellerRegion(sessionProfile);
        }

        /// <summary>
        /// Stays null until Initialize assigns an empty array, and the property below returns
        /// whatever this field holds.
        /// </summary>
        DragAndDropFileType[] dragAndDropFileTypes;
        DragAndDropFileType[] IPluginCustomRegion.DragAndDropFileTypes
        {
            get { return this.dragAndDropFileTypes; }
        }

        /// <summary>
        /// The canvas's predefined primitives are added before the user's primitives, so they are
        /// written to the file first. Hidden primitives are skipped. So are primitives bound to a
        /// layout other than the current one: a LayoutId of 0 is exported with every layout, while
        /// any other id must match CurrentLayout.Key.
        /// </summary>
        void ExportToDxf(MenuButtonArgs args)
        {
            var modellerRegion = (ModellerRegion)args.CurrentRegion;
            var file = new DxfDocument();
            var prims = new List<Primitive>();

            prims.AddRange(modellerRegion.GetCanvas().PredifinedPrimitives);
            prims.AddRange(modellerRegion.GetCanvas().Primitives);

            // All text entities share this single layer. Each primitive's polylines get their own
            // layer keyed by its UniqueId, for example "polyline#42", so one shape's lines can be
            // told apart from another's in the DXF.
            var layerText = new netDxf.Tables.Layer("text");

            foreach (var primitive in prims)
            {
                if (primitive.Visible)
                {
                    if ((primitive.LayoutId != 0) && (primitive.LayoutId != modellerRegion.GetCanvas().CurrentLayout.Key))
                        continue;

                    var tpl = modellerRegion.GetCanvas().TemplateById(primitive.TemplateId);
                    var layer = new netDxf.Tables.Layer("polyline#" + primitive.UniqueId);
                    float offsetX = tpl.Shape.CoordOrigin.X / tpl.Shape.DefaultSize.Width;
                    float offsetY = tpl.Shape.CoordOrigin.Y / tpl.Shape.DefaultSize.Height;

                    foreach (var figure in primitive.Figures)
                    {
                        // A figure whose pen is fully transparent is left out of the file, even
                        // though it still exists on the canvas.
                        if (figure.Pen.Color.A == 0)
                            continue;

                        // A figure made of exactly one VertexText is a text label and becomes a
                        // DXF Text entity with MiddleCenter alignment. On top of the point mapping
                        // used for polylines, its anchor is moved by half the bounds width and
                        // half the bounds height. The font height is divided by 100, the same
                        // factor applied to the coordinates.
                        if ((figure.Points.Length == 1) && (figure.Points[0] is VertexText))
                        {
                            var x = (float)primitive.Bounds.X + (((float)figure.Points[0].X * primitive.Bounds.Width) * (1 - offsetX)) + (primitive.Bounds.Width / 2.0f);
                            var y = (float)primitive.Bounds.Y + (((float)figure.Points[0].Y * primitive.Bounds.Height) * (1 - offsetY)) + (primitive.Bounds.Height / 2.0f);

                            var vertexText = (VertexText)figure.Points[0];
                            var textStyle = new netDxf.Tables.TextStyle("True type font", "Arial.ttf");
                            var text = new netDxf.Entities.Text(vertexText.Text, new Vector3f(x / 100f, -y / 100f, 0f), vertexText.FontHeight / 100f, textStyle);

                            text.Layer = layerText;
                            // The angle is negated because the Y axis is negated when coordinates
                            // are written, which reverses the direction of rotation.
                            text.Rotation = -vertexText.Angle;
                            text.Color = GetColor(vertexText.TextColor);
                            text.Alignment = netDxf.TextAlignment.MiddleCenter;

                            file.AddEntity(text);
                        }
                        else if (figure.Points.Length > 0)
                        {
                            // Null points are dropped, so the exported polyline runs straight
                            // across any gap in the figure.
                            var vertexes = new List<netDxf.Entities.PolylineVertex>();

                            for (var idxVertex = 0; idxVertex < figure.Points.Length; idxVertex++)
                            {
                                if (figure.Points[idxVertex] != null)
                                {
                                    // Each point is normalized to the 0..1 box that Shape.Compile
                                    // produces. It is scaled by the bounds size times (1 -
                                    // offset), shifted by the bounds corner, divided by 100, and Y
                                    // is negated. Example with zero offset: Bounds.X 200, Width 50
                                    // and point X 0.4 give 200 + 20 = 220, which is written as
                                    // 2.2.
                                    var x = (float)primitive.Bounds.X + ((float)figure.Points[idxVertex].X * primitive.Bounds.Width) * (1 - offsetX);
                                    var y = (float)primitive.Bounds.Y + ((float)figure.Points[idxVertex].Y * primitive.Bounds.Height) * (1 - offsetY);

                                    vertexes.Add(new netDxf.Entities.PolylineVertex(new Vector2f(x / 100f, -y / 100f)));
                                }
                            }

                            // The polyline is closed only when the first and last points are
                            // equal; a gap at either end leaves it open.
                            var polyLine = new netDxf.Entities.Polyline(vertexes, (figure.Points[0] != null) && (figure.Points[figure.Points.Length - 1] != null) && ((figure.Points[0].X == figure.Points[figure.Points.Length - 1].X) && (figure.Points[0].Y == figure.Points[figure.Points.Length - 1].Y)));

                            polyLine.Layer = layer;
                            // The pen width is carried over as the polyline thickness, and the
                            // color goes through GetColor.
                            polyLine.Thickness = figure.Pen.Width;
                            polyLine.Color = GetColor(figure.Pen.Color);

                            file.AddEntity(polyLine);
                        }
                    }
                }
            }

            // A failed save is caught, and the exception message is shown as the region status
            // instead of being propagated. On success the status reports that the file was
            // created.
            try
            {
                file.Save(args.DialogPath, (netDxf.Header.DxfVersion)3);
                modellerRegion.ChangeStatus("DXF file created.");
            }
            catch (Exception ex)
            {
                modellerRegion.ChangeStatus("Export failed: " + ex.Message + ".");
            }
        }

        /// <summary>
        /// Pure black is checked by its RGB values only, ignoring alpha, and maps to
        /// AciColor.Default. Every other color is converted directly by AciColor.
        /// </summary>
        AciColor GetColor(Color color)
        {
            if ((color.B == 0) && (color.G == 0) && (color.R == 0))
                return AciColor.Default;

            return new AciColor(color);
        }

        /// <summary>
        /// Returns three submenus (templates, predefined layouts, dependent layouts), then a
        /// separator and the export item. Each lookup casts context.CurrentRegions[0] to
        /// ModellerRegion, so the first current region must be a modeller. The click handlers read
        /// CurrentRegions[0] again at click time rather than keeping the region from build time.
        /// </summary>
        MenuButton[] IPluginCustomRegion.GetContextMenuItems(MenuContext context)
        {
            var templates = new MenuButton("Templates");
            var predifLayouts = new MenuButton("Predifined layout");
            var dependLayouts = new MenuButton("Dependent layout");
            // The label comes from the host's localized string table. The save filter limits the
            // dialog to .dxf files, and the chosen path reaches ExportToDxf as args.DialogPath.
            var exportToDxf = new MenuButton(context.SessionProfile.CurrentLanguage.StringsGUI[76] + "...", ExportToDxf);

            exportToDxf.Name = "modeller_exporttodxf";
            exportToDxf.SaveFileFilter = "Autocad files (*.dxf)|*.dxf";

            #region Templates
            // The new flag is the inverse of the button's check state before the click, and it is
            // written to both the region and the button. Only a repaint follows, because drawing
            // templates does not change any computed result.
            var showTemplates = new MenuButton((context.SessionProfile.CurrentLanguage.Abbr == "RUS") ? "Показать заготовки" : "Show templates", delegate(MenuButtonArgs args)
            {
                var modellerRegion = (ModellerRegion)context.CurrentRegions[0];

                modellerRegion.DrawTemplates = !args.MenuButton.Checked;
                args.MenuButton.Checked = !args.MenuButton.Checked;
                modellerRegion.Invalidate();
            });

            showTemplates.Checked = ((ModellerRegion)context.CurrentRegions[0]).DrawTemplates;

            templates.AppendChild(showTemplates);

            // The separator and the name entries appear only when the region offers at least one
            // template name.
            if (((ModellerRegion)context.CurrentRegions[0]).possibleTemplateNames.Count > 0)
            {
                templates.AppendChild(new MenuButton("-"));

                foreach (var possibleTemplateName in ((ModellerRegion)context.CurrentRegions[0]).possibleTemplateNames)
                {
                    // Clicking an unchecked entry stores its text as the selected template, and
                    // clicking a checked entry clears the selection. Evaluation is then requested,
                    // because the choice changes the computed output. The other entries' check
                    // marks are not touched here. When the menu is built, only the entry equal to
                    // the stored name is checked.
                    var templateName = new MenuButton(possibleTemplateName, delegate(MenuButtonArgs args)
                    {
                        var modellerRegion = (ModellerRegion)context.CurrentRegions[0];

                        modellerRegion.selectedTemplateName = (args.MenuButton.Checked == false) ? args.MenuButton.Text : string.Empty;
                        args.MenuButton.Checked = !args.MenuButton.Checked;
                        modellerRegion.RequestEvaluation(false);
                    });

                    if (possibleTemplateName == ((ModellerRegion)context.CurrentRegions[0]).selectedTemplateName)
                        templateName.Checked = true;

                    templates.AppendChild(templateName);
                }
            }
            #endregion

            #region PredifinedLayouts
            // Predefined layouts use the same select-or-clear pattern as templates, but have no
            // leading toggle and no separator.
            if (((ModellerRegion)context.CurrentRegions[0]).possiblePredifinedLayouts.Count > 0)
            {
                foreach (var possiblePredifinedLayout in ((ModellerRegion)context.CurrentRegions[0]).possiblePredifinedLayouts)
                {
                    var predifLayout = new MenuButton(possiblePredifinedLayout, delegate(MenuButtonArgs args)
                    {
                        var modellerRegion = (ModellerRegion)context.CurrentRegions[0];

                        modellerRegion.selectedPredifinedLayout = (args.MenuButton.Checked == false) ? args.MenuButton.Text : string.Empty;
                        args.MenuButton.Checked = !args.MenuButton.Checked;
                        modellerRegion.RequestEvaluation(false);
                    });

                    if (possiblePredifinedLayout == ((ModellerRegion)context.CurrentRegions[0]).selectedPredifinedLayout)
                        predifLayout.Checked = true;

                    predifLayouts.AppendChild(predifLayout);
                }
            }
            #endregion

            #region DependLayouts
            // Toggles DrawScale in the same way that Show templates toggles DrawTemplates,
            // followed only by a repaint.
            var showScale = new MenuButton((context.SessionProfile.CurrentLanguage.Abbr == "RUS") ? "Показать шкалу" : "Show scale", delegate(MenuButtonArgs args)
            {
                var modellerRegion = (ModellerRegion)context.CurrentRegions[0];

                modellerRegion.DrawScale = !args.MenuButton.Checked;
                args.MenuButton.Checked = !args.MenuButton.Checked;
                modellerRegion.Invalidate();
            });

            showScale.Checked = ((ModellerRegion)context.CurrentRegions[0]).DrawScale;

            dependLayouts.AppendChild(showScale);

            // The dependent layout chosen here is what Primitive.ToTerms checks. When a name is
            // set, each coordinate and size it emits is scaled by the primitive's layout
            // expression.
            if (((ModellerRegion)context.CurrentRegions[0]).possibleDependedLayouts.Count > 0)
            {
                dependLayouts.AppendChild(new MenuButton("-"));

                foreach (var possibleDependedLayout in ((ModellerRegion)context.CurrentRegions[0]).possibleDependedLayouts)
                {
                    var dependLayout = new MenuButton(possibleDependedLayout, delegate(MenuButtonArgs args)
                    {
                        var modellerRegion = (ModellerRegion)context.CurrentRegions[0];

                        modellerRegion.selectedDependedLayout = (args.MenuButton.Checked == false) ? args.MenuButton.Text : string.Empty;
                        args.MenuButton.Checked = !args.MenuButton.Checked;
                        modellerRegion.RequestEvaluation(false);
                    });

                    if (possibleDependedLayout == ((ModellerRegion)context.CurrentRegions[0]).selectedDependedLayout)
                        dependLayout.Checked = true;

                    dependLayouts.AppendChild(dependLayout);
                }
            }
            #endregion

            // Export is placed last, below a separator, after the three submenus.
            return new MenuButton[] 
            { 
                templates, 
                predifLayouts,
                dependLayouts,

                new MenuButton("-"),
                exportToDxf,
            };
        }

        /// <summary>
        /// No clipboard formats are offered for this region.
        /// </summary>
        string[] IPluginCustomRegion.SupportedClipboardFormats
        {
            get { return new string[0]; }
        }

        MenuButton[] IPluginCustomRegion.GetMenuItems(SessionProfile sessionProfile)
        {
            // The insert-menu item builds a fresh region for the current session and hands it back
            // to the host through args.CurrentRegion.
            MenuButton modeller = new MenuButton((sessionProfile.CurrentLanguage.Abbr == "RUS") ? "Конструктор" : "Modeller", delegate(MenuButtonArgs args)
            {
                var region = new ModellerRegion(sessionProfile);
                args.CurrentRegion = region;
            });

            modeller.Behavior = MenuButtonBehavior.KeepMenuAndNoScrapbook;
            return new MenuButton[] { modeller };
        }

        /// <summary>
        /// Only fills the drag-and-drop list, leaving it empty, so the property stops returning
        /// null.
        /// </summary>
        void SMath.Manager.IPlugin.Initialize()
        {
            this.dragAndDropFileTypes = new DragAndDropFileType[] { };
        }

        void IDisposable.Dispose()
        {
        }
    }
}
