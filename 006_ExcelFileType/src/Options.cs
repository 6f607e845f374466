/*
 * A fixed-size dialog that lets the user pick a worksheet and tick four import choices. The
 * controls are public fields, so the caller can fill the list before showing the form and read the
 * choices afterwards. When the form is shown with ShowDialog, OK and Cancel close it with their
 * DialogResult, and Enter and Escape trigger them through AcceptButton and CancelButton.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ExcelFileType
{
    /// <summary>
    /// The import options asked before a workbook is read: the sheet, and how cells become
    /// regions.
    /// </summary>
    public class Options : Form
    {
        /// <summary>
        /// DropDownList lets the user only choose an existing item, never type one.
        /// </summary>
        public ComboBox cbWorksheets = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(12, 12), Width = 260 };
        public CheckBox cbUnits = new CheckBox { Text = "Units from the cell on the right", Location = new Point(12, 44), Width = 260 };
        public CheckBox cbDescriptions = new CheckBox { Text = "Descriptions from the cell on the left", Location = new Point(12, 70), Width = 260 };
        public CheckBox cbCollapsedArea = new CheckBox { Text = "Equations in a collapsed area", Location = new Point(12, 96), Width = 260 };
        public CheckBox cbWorksheetTitle = new CheckBox { Text = "First text as the worksheet title", Location = new Point(12, 122), Width = 260 };

        public Options()
        {
            Text = "Import options";
            // The buttons at y = 155 sit inside this 190-pixel-high client area.
            ClientSize = new Size(284, 190);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(116, 155) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(197, 155) };
            Controls.AddRange(new Control[] { cbWorksheets, cbUnits, cbDescriptions, cbCollapsedArea, cbWorksheetTitle, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
