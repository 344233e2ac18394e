using System.Drawing;
using System.Windows.Forms;

namespace Galsanor.WinUtils
{
    /// <summary>
    /// Столбец кнопок, у которого кнопку отдельной строки можно скрыть (DataGridViewButtonCellEx.VisibleEx)
    /// и задать цвета кнопок (для тёмной темы).
    /// </summary>
    public class DataGridViewButtonExColumn : DataGridViewButtonColumn
    {
        public DataGridViewButtonExColumn()
        {
            CellTemplate = new DataGridViewButtonCellEx();
        }

        public Color ButtonFaceColor
        {
            get { return DefaultCellStyle.BackColor; }
            set
            {
                FlatStyle = FlatStyle.Flat;
                DefaultCellStyle.BackColor = value;
            }
        }

        public Color ButtonTextColor
        {
            get { return DefaultCellStyle.ForeColor; }
            set { DefaultCellStyle.ForeColor = value; }
        }
    }

    public class DataGridViewButtonCellEx : DataGridViewButtonCell
    {
        /// <summary>
        /// false - вместо кнопки пустая ячейка.
        /// </summary>
        public bool VisibleEx { get; set; } = true;

        /// <summary>
        /// Mono's button cell reads its column's text even before the row joins the grid, when the
        /// cell has no column yet.
        /// </summary>
        protected override object GetValue(int rowIndex)
        {
            return OwningColumn == null ? null : base.GetValue(rowIndex);
        }

        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex,
            DataGridViewElementStates cellState, object value, object formattedValue, string errorText,
            DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            if (!VisibleEx)
            {
                using (var b = new SolidBrush(cellStyle.BackColor))
                    graphics.FillRectangle(b, cellBounds);
                PaintBorder(graphics, clipBounds, cellBounds, cellStyle, advancedBorderStyle);
                return;
            }
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);
        }
    }
}
