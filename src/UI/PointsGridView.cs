/*
 * The points grid of the main dialog. A left click on a cell is first offered to InterceptClick
 * (row, column); when it returns true the grid does nothing else with the click, so the probe cell
 * can open the probe menu instead of its combo box.
 */
using System;
using System.Windows.Forms;

namespace MeasPoints.UI
{
    /// <summary>Tabulka bodů, jejíž kliknutí do buňky může převzít volající (InterceptClick).</summary>
    public class PointsGridView : DataGridView
    {
        /// <summary>Voláno s (řádek, sloupec) kliknuté buňky; true = kliknutí zpracováno.</summary>
        public Func<int, int, bool> InterceptClick;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            HitTestInfo hit = HitTest(e.X, e.Y);
            if (e.Button == MouseButtons.Left && hit.Type == DataGridViewHitTestType.Cell && InterceptClick != null)
            {
                // A consumed click would not select its row, so a row outside the selection becomes
                // the selection first (through a read-only first cell, so that no editor opens);
                // Shift and Ctrl clicks keep the selection they extend.
                if (!Rows[hit.RowIndex].Selected && ModifierKeys == Keys.None)
                {
                    DataGridViewColumn first = Columns.GetFirstColumn(DataGridViewElementStates.Visible);
                    if (first != null) CurrentCell = this[first.Index, hit.RowIndex];
                    ClearSelection(); // Mono does not select the row with CurrentCell
                    Rows[hit.RowIndex].Selected = true;
                }
                if (InterceptClick(hit.RowIndex, hit.ColumnIndex)) return;
            }
            base.OnMouseDown(e);
        }
    }
}
