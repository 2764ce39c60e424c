// Stand-in for the Infragistics Windows Forms controls (Infragistics.Win.UltraWinDataSource), which no registry serves.
using System;
using System.Collections.Generic;

namespace Infragistics.Win.UltraWinDataSource
{
	public class UltraDataSource
	{
		public UltraDataBand Band { get; } = new UltraDataBand();
		public UltraDataRowsCollection Rows { get; }

		public UltraDataSource()
		{
			Rows = new UltraDataRowsCollection( Band );
		}
	}

	public class UltraDataBand
	{
		public UltraDataColumnsCollection Columns { get; } = new UltraDataColumnsCollection();
	}

	public class UltraDataColumn
	{
		public string Key;
		public Type DataType;
	}

	public class UltraDataColumnsCollection : List<UltraDataColumn>
	{
		public UltraDataColumn Add( string key, Type dataType )
		{
			UltraDataColumn column = new UltraDataColumn { Key = key, DataType = dataType };
			Add( column );
			return column;
		}
	}

	public class UltraDataRowsCollection : List<UltraDataRow>
	{
		private readonly UltraDataBand band;

		public UltraDataRowsCollection( UltraDataBand band )
		{
			this.band = band;
		}

		public UltraDataRow Add()
		{
			UltraDataRow row = new UltraDataRow( Count, band.Columns.Count );
			Add( row );
			return row;
		}
	}

	public class UltraDataRow
	{
		private readonly object[] values;

		public int Index { get; }

		public UltraDataRow( int index, int columnCount )
		{
			Index = index;
			values = new object[ columnCount ];
		}

		public object this[ int column ]
		{
			get { return values[ column ]; }
			set { values[ column ] = value; }
		}
	}
}
