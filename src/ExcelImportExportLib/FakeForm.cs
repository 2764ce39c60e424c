/*
 * A bare Windows form whose constructor only builds its one public grid control.
 */
using System.Data.SqlClient;
using System.Windows.Forms;
using Infragistics.Win;
using Infragistics.Win.UltraWinGrid;


namespace ExcelImportExport
{
    public partial class FakeForm : Form
    {
        public FakeForm()
        {
            InitializeComponent();
        }

    }
}
