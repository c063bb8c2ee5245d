// Stand-in for C1.Win.C1FlexGrid.2.dll, the commercial grid control (no registry serves it).
// Only the members the program calls: a grid bound to a DataTable through its own DataView,
// row 0 as the header and column 0 as the fixed column, named styles, sorting, selection and
// row heights fitted to wrapped text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace C1.Win.C1FlexGrid
{
    [Flags]
    public enum SortFlags { None = 0, Ascending = 1, Descending = 2 }

    public class CellStyle
    {
        public string Name;
        public Color BackColor = Color.Empty;
        public Color ForeColor = Color.Empty;
        public Font Font;
        public bool WordWrap;
    }

    public class CellStyleCollection
    {
        private readonly Dictionary<string, CellStyle> styles = new Dictionary<string, CellStyle>();

        public CellStyle this[string name]
        {
            get { CellStyle s; styles.TryGetValue(name, out s); return s; }
        }

        public CellStyle Add(string name)
        {
            CellStyle s = new CellStyle { Name = name };
            styles[name] = s;
            return s;
        }
    }

    public abstract class RowCol
    {
        internal C1FlexGrid grid;
        public int Index { get; internal set; }
        public abstract CellStyle Style { get; set; }
    }

    public class Row : RowCol
    {
        private DataRowView DataItem { get { return grid.view[Index - 1]; } }

        public object this[string column]
        {
            get { return DataItem[column]; }
            set { DataItem[column] = value; grid.Invalidate(); }
        }

        /// <summary>行のスタイル（データ行に付いて並べ替え後も残る）</summary>
        public override CellStyle Style
        {
            get { CellStyle s; grid.rowStyles.TryGetValue(DataItem.Row, out s); return s; }
            set
            {
                if (value == null) grid.rowStyles.Remove(DataItem.Row);
                else grid.rowStyles[DataItem.Row] = value;
                grid.Invalidate();
            }
        }
    }

    public class Column : RowCol
    {
        private CellStyle style = new CellStyle();
        public bool Visible = true;
        public int Width = 80;
        public string Format;
        public override CellStyle Style { get { return style; } set { style = value ?? new CellStyle(); } }
    }

    public class RowCollection : IEnumerable
    {
        private readonly C1FlexGrid grid;
        internal RowCollection(C1FlexGrid grid) { this.grid = grid; }

        public int Count { get { return grid.view == null ? 1 : grid.view.Count + 1; } }

        public Row this[int index]
        {
            get
            {
                // Row 0, the header, throws here; in C1FlexGrid Rows[0] is the fixed header row
                // and can be read.
                if (index < 1 || index >= Count) throw new ArgumentOutOfRangeException("index");
                return new Row { grid = grid, Index = index };
            }
        }

        /// <summary>データ行ごと削除する</summary>
        public void Remove(int index)
        {
            DataRow r = grid.view[index - 1].Row;
            r.Table.Rows.Remove(r);
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 1; i < Count; i++)
                yield return this[i];
        }
    }

    public class ColumnCollection
    {
        internal readonly List<Column> list = new List<Column>();
        public Column this[int index] { get { return list[index]; } }
        public int Count { get { return list.Count; } }
    }

    public struct CellRange
    {
        public int r1, c1, r2, c2;
    }

    public class HitTestInfo
    {
        public int Row, Column;
    }

    public class C1FlexGrid : Control
    {
        internal DataView view;
        internal readonly Dictionary<DataRow, CellStyle> rowStyles = new Dictionary<DataRow, CellStyle>();
        private object dataSource;
        private bool autoSize;
        private readonly VScrollBar scroll = new VScrollBar();

        public RowCollection Rows { get; private set; }
        public ColumnCollection Cols { get; private set; }
        public CellStyleCollection Styles { get; private set; }
        private CellRange sel;
        public CellRange Selection { get { return sel; } }

        /// <summary>データの変更を表示に反映した後</summary>
        public event ListChangedEventHandler AfterDataRefresh;

        /// <summary>選択行が変わった時</summary>
        public event EventHandler SelChange;

        public C1FlexGrid()
        {
            Rows = new RowCollection(this);
            Cols = new ColumnCollection();
            Cols.list.Add(new Column { grid = this, Width = 12 });
            Styles = new CellStyleCollection();
            DoubleBuffered = true;
            BackColor = SystemColors.Window;
            scroll.Dock = DockStyle.Right;
            scroll.ValueChanged += delegate { Invalidate(); };
            Controls.Add(scroll);
        }

        public object DataSource
        {
            get { return dataSource; }
            set
            {
                if (view != null) view.ListChanged -= view_ListChanged;
                dataSource = value;
                view = value is DataView ? (DataView)value : value is DataTable ? new DataView((DataTable)value) : null;
                Cols.list.RemoveRange(1, Cols.list.Count - 1);
                if (view != null)
                {
                    view.ListChanged += view_ListChanged;
                    for (int i = 0; i < view.Table.Columns.Count; i++)
                        Cols.list.Add(new Column { grid = this, Index = i + 1 });
                }
                sel = new CellRange();
                UpdateScroll();
            }
        }

        private void view_ListChanged(object sender, ListChangedEventArgs e)
        {
            if (e.ListChangedType == ListChangedType.Reset || e.ListChangedType == ListChangedType.ItemDeleted)
                sel = new CellRange();
            UpdateScroll();
            if (AfterDataRefresh != null)
                AfterDataRefresh(this, e);
        }

        private void UpdateScroll()
        {
            if (IsHandleCreated && InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(UpdateScroll));
                return;
            }
            scroll.Maximum = Math.Max(0, Rows.Count - 2);
            scroll.LargeChange = 1;
            Invalidate();
        }

        /// <summary>列（0は固定列）で並べ替える</summary>
        public void Sort(SortFlags flags, int col)
        {
            if (view == null) return;
            view.Sort = "[" + view.Table.Columns[col - 1].ColumnName + "]" + ((flags & SortFlags.Descending) != 0 ? " DESC" : string.Empty);
        }

        /// <summary>行の高さを内容に合わせる</summary>
        public void AutoSizeRows()
        {
            // Only a flag is set, so every later paint and hit test measures each row again and
            // rows keep fitting new content. C1FlexGrid's AutoSizeRows sizes the rows once, at the
            // time it is called.
            autoSize = true;
            Invalidate();
        }

        public HitTestInfo HitTest(int x, int y)
        {
            HitTestInfo hi = new HitTestInfo { Row = -1, Column = -1 };
            int top = HeaderHeight;
            if (y < top) { hi.Row = 0; }
            else
            {
                using (Graphics g = CreateGraphics())
                {
                    for (int r = scroll.Value + 1; r < Rows.Count && top < Height; r++)
                    {
                        top += RowHeight(g, r);
                        if (y < top) { hi.Row = r; break; }
                    }
                }
            }
            int left = 0;
            for (int c = 0; c < Cols.Count; c++)
            {
                if (!Cols[c].Visible) continue;
                left += Cols[c].Width;
                if (x < left) { hi.Column = c; break; }
            }
            return hi;
        }

        private int HeaderHeight { get { return Font.Height + 4; } }

        private int RowHeight(Graphics g, int r)
        {
            int h = Font.Height + 4;
            if (!autoSize) return h;
            for (int c = 1; c < Cols.Count; c++)
            {
                Column col = Cols[c];
                if (!col.Visible) continue;
                object v = view[r - 1][c - 1];
                Image img = v as Image;
                if (img != null)
                    h = Math.Max(h, img.Height + 4);
                else if (col.Style.WordWrap)
                    h = Math.Max(h, (int)g.MeasureString(CellText(col, v), col.Style.Font ?? Font, Math.Max(1, col.Width - 4)).Height + 4);
            }
            return h;
        }

        private static string CellText(Column col, object v)
        {
            if (v is DateTime && col.Format != null) return ((DateTime)v).ToString(col.Format);
            return v == null ? string.Empty : v.ToString();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            int x = 0;
            int y = HeaderHeight;
            for (int c = 1; c < Cols.Count; c++)
            {
                if (!Cols[c].Visible) continue;
                g.FillRectangle(SystemBrushes.Control, x, 0, Cols[c].Width, y);
                g.DrawString(view.Table.Columns[c - 1].ColumnName, Font, SystemBrushes.ControlText, x + 2, 2);
                x += Cols[c].Width;
            }
            for (int r = scroll.Value + 1; r < Rows.Count && y < Height; r++)
            {
                int h = RowHeight(g, r);
                CellStyle rs = Rows[r].Style;
                bool sel = r >= Selection.r1 && r <= Selection.r2 && Selection.r1 > 0;
                Color back = sel ? SystemColors.Highlight : rs != null && !rs.BackColor.IsEmpty ? rs.BackColor : BackColor;
                Color fore = sel ? SystemColors.HighlightText : rs != null && !rs.ForeColor.IsEmpty ? rs.ForeColor : ForeColor;
                x = 0;
                using (Brush bb = new SolidBrush(back))
                using (Brush fb = new SolidBrush(fore))
                {
                    for (int c = 1; c < Cols.Count; c++)
                    {
                        Column col = Cols[c];
                        if (!col.Visible) continue;
                        Rectangle rc = new Rectangle(x, y, col.Width, h);
                        g.FillRectangle(bb, rc);
                        object v = view[r - 1][c - 1];
                        if (v is Image)
                            g.DrawImage((Image)v, x + 1, y + 2);
                        else
                            g.DrawString(CellText(col, v), col.Style.Font ?? Font, fb, new RectangleF(x + 2, y + 2, col.Width - 4, h - 4));
                        g.DrawRectangle(SystemPens.ControlLight, rc);
                        x += col.Width;
                    }
                }
                y += h;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // 右クリックのメニューは利用側が出すので、親のメニューに回さない
            if (m.Msg != 0x7B)
                base.WndProc(ref m);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            SelectRow(HitTest(e.X, e.Y).Row);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            scroll.Value = Math.Max(0, Math.Min(scroll.Maximum, scroll.Value - e.Delta / 40));
        }

        protected override bool IsInputKey(Keys keyData)
        {
            return keyData == Keys.Up || keyData == Keys.Down || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Down) SelectRow(Math.Min(Rows.Count - 1, Selection.r1 + 1));
            if (e.KeyCode == Keys.Up) SelectRow(Math.Max(1, Selection.r1 - 1));
        }

        /// <summary>
        /// Only whole rows are ever selected here, by a click or the arrow keys, and no cell can be
        /// edited. C1FlexGrid by default selects cell ranges and allows editing.
        /// </summary>
        private void SelectRow(int r)
        {
            if (r < 1 || r >= Rows.Count) return;
            sel.r1 = sel.r2 = r;
            sel.c1 = 1;
            sel.c2 = Cols.Count - 1;
            if (r <= scroll.Value) scroll.Value = r - 1;
            Invalidate();
            if (SelChange != null)
                SelChange(this, EventArgs.Empty);
        }
    }
}
