// Stand-in for the Infragistics Windows Forms controls (Infragistics.Win.UltraWinGrid), which no registry serves.
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinGrid
{
	public class UltraGrid : Control, ISupportInitialize
	{
		public UltraGridLayout DisplayLayout { get; } = new UltraGridLayout();
		/// <summary>
		/// Setting this only stores the object in this stub; the real grid binds to its data source
		/// and builds its bands, columns and rows from it.
		/// </summary>
		public object DataSource { get; set; }
		// the grid's row i shows row i of the data source
		public GridItems<UltraGridRow> Rows { get; } = new GridItems<UltraGridRow>();

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}
	}

	public class UltraGridLayout
	{
		public List<UltraGridBand> BandsSerializer { get; } = new List<UltraGridBand>();
	}

	public class UltraGridBand
	{
		public UltraGridColumnsCollection Columns { get; } = new UltraGridColumnsCollection();

		public UltraGridBand( string key, int parentIndex )
		{
		}
	}

	public class UltraGridColumn
	{
		public string Key;
		public string Caption;
		public bool Hidden;
	}

	public class UltraGridColumnsCollection : List<UltraGridColumn>
	{
		public UltraGridColumn Add( string key )
		{
			return Add( key, key );
		}

		public UltraGridColumn Add( string key, string caption )
		{
			UltraGridColumn column = new UltraGridColumn { Key = key, Caption = caption };
			Add( column );
			return column;
		}
	}

	public class UltraGridRow
	{
		public Appearance Appearance { get; } = new Appearance();
		public GridItems<UltraGridCell> Cells { get; } = new GridItems<UltraGridCell>();
	}

	public class UltraGridCell
	{
		public Appearance Appearance { get; } = new Appearance();
	}

	// rows and cells, made when first asked for
	public class GridItems<T> where T : new()
	{
		private readonly List<T> items = new List<T>();

		public T this[ int index ]
		{
			get
			{
				while ( items.Count <= index )
					items.Add( new T() );
				return items[ index ];
			}
		}
	}
}
